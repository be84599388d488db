/*
 * Tests ExchangeWebServices against per-test mailbox files. Each test builds mailbox XML from the
 * Appointment and Message helpers, writes it with WriteMailbox (usually through Connect), calls
 * one service method, and then reloads the same file to see which items stayed, moved or vanished.
 * The static constructor must set the environment variable before any test connects, because every
 * test relies on it. Each instance has its own random address, so tests sharing the temp directory
 * never share a mailbox file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using PelmeTor;
using Xunit;

namespace PelmeTor.Tests
{
    // Each test writes its own mailbox for the stand-in Exchange server in stubs/, works it through
    // ExchangeWebServices as the back end does, then reads the mailbox file.
    public class ExchangeWebServicesTests
    {
        /// <summary>
        /// Created once when the class is first used and shared by every test; only the per-address
        /// file names keep tests apart.
        /// </summary>
        static readonly string s_strDir = Directory.CreateTempSubdirectory("pelmetor").FullName;
        const string Url = "https://mail.test/EWS/Exchange.asmx";
        /// <summary>
        /// Three extended properties: a meeting flag, a conference name and a conference password.
        /// The tests expect the service to return the last two as csConferenceName and
        /// csConferencePassword. A meeting request that carries them is expected to be accepted.
        /// </summary>
        const string Conference = "<ExtendedProperty Name='BridgitMeeting' Value='true'/>"
            + "<ExtendedProperty Name='BridgitConferenceName' Value='RoomX'/><ExtendedProperty Name='BridgitConferencePassword' Value='px'/>";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh address and
        /// mailbox file. The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        readonly string m_strEmail = Guid.NewGuid().ToString("N") + "@test";

        static ExchangeWebServicesTests()
        {
            // The static constructor runs before the first instance exists, so the variable is set
            // before any test writes a mailbox.
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_DIR", s_strDir);
        }

        string MailboxPath { get { return Path.Combine(s_strDir, m_strEmail + ".xml"); } }

        /// <summary>
        /// Values are pasted unescaped into single-quoted attributes, so no argument may contain an
        /// apostrophe. The password is always 'pw'. The defaults give a reachable 2010 SP2 server
        /// at the manual Url with autodiscover on.
        /// </summary>
        void WriteMailbox(string strFolders, string strVersion = "Exchange2010_SP2", string strUrl = Url, string strAutodiscover = "true")
        {
            File.WriteAllText(MailboxPath, "<Mailbox Password='pw' Version='" + strVersion + "' Url='" + strUrl
                                           + "' Autodiscover='" + strAutodiscover + "'>" + strFolders + "</Mailbox>");
        }

        /// <summary>
        /// The page size is set before connecting, so the paged walks in each test run with it. A
        /// failed connect fails the test here rather than in the later assertions.
        /// </summary>
        ExchangeWebServices Connect(string strFolders, int iPageSize = 1, string strVersion = "Exchange2010_SP2")
        {
            WriteMailbox(strFolders, strVersion);
            var exchangeWebServices = new ExchangeWebServices();
            exchangeWebServices.SetEWSPageSize(iPageSize);
            Assert.True(exchangeWebServices.ConnectToExchangeSrv(m_strEmail, "pw", m_strEmail, "", "mail.test"));
            return exchangeWebServices;
        }

        string[] Ids(string strFolder)
        {
            // Reloads the file on every call, so the result reflects the latest service calls. The
            // named folder element must exist, else Element returns null and the call throws.
            return XDocument.Load(MailboxPath).Root.Element(strFolder).Elements("Item").Select(e => (string)e.Attribute("Id")).ToArray();
        }

        static string Appointment(string strId, string strType, string strStart, string strInside = "")
        {
            // End is always one hour after Start, in the sortable "s" format:
            // "2026-12-14T10:00:00" gives End "2026-12-14T11:00:00".
            return "<Item Id='" + strId + "' ItemClass='IPM.Appointment' AppointmentType='" + strType + "' Start='" + strStart
                   + "' End='" + DateTime.Parse(strStart).AddHours(1).ToString("s") + "'>" + strInside + "</Item>";
        }

        static string Message(string strId, string strClass, string strAppointmentId, string strInside = "")
        {
            // Subject is "S" plus the id, for example "Sm1". Plain mail passes an empty
            // appointment id.
            return "<Item Id='" + strId + "' ItemClass='" + strClass + "' Subject='S" + strId + "' SenderName='Ann' AssociatedAppointmentId='"
                   + strAppointmentId + "'>" + strInside + "</Item>";
        }

        [Theory]
        [InlineData("true", "https://other.test/EWS/Exchange.asmx", "pw", true)]   // only autodiscover finds it
        [InlineData("false", Url, "pw", true)]                                      // the manual URL
        [InlineData("true", "http://mail.test/EWS/Exchange.asmx", "pw", false)]     // redirect not https: refused
        [InlineData("true", Url, "wrong", false)]
        [InlineData("false", "https://other.test/EWS/Exchange.asmx", "pw", false)]
        public void ConnectToExchangeSrv_AutodiscoversElseUsesTheManualUrl(string strAutodiscover, string strUrl, string strPwd, bool bExpected)
        {
            WriteMailbox("<Calendar>" + Appointment("a1", "Single", "2026-12-14T10:00:00") + "</Calendar>", strUrl: strUrl, strAutodiscover: strAutodiscover);
            var exchangeWebServices = new ExchangeWebServices();
            // The same expected value covers connecting and deleting, so a failed connect must
            // also leave DeleteAppointment returning false.
            Assert.Equal(bExpected, exchangeWebServices.ConnectToExchangeSrv(m_strEmail, strPwd, m_strEmail, "", "mail.test"));
            Assert.Equal(bExpected, exchangeWebServices.DeleteAppointment("a1"));   // false: no service is left

            // The certificate check that the connect installs refuses a self-signed certificate, also one for another host.
            using var rsa = RSA.Create(2048);
            // The certificate is valid from yesterday to tomorrow, so expiry never causes the
            // failure; only the untrusted self-signed root does.
            using var certificate = new CertificateRequest("CN=mail.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using var chain = new X509Chain();
            // With revocation checks off, the chain fails only for trust, not because revocation
            // status can't be fetched offline.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Confirms the chain really fails, so the callback below is judged on a failing chain
            // rather than a clean one.
            Assert.False(chain.Build(certificate));
#pragma warning disable SYSLIB0014
            // Reads the process-wide callback. The assertions run for every row, including failed
            // connects, so a callback must be installed by this point.
            RemoteCertificateValidationCallback callback = ServicePointManager.ServerCertificateValidationCallback;
#pragma warning restore SYSLIB0014
            Assert.False(callback(this, certificate, chain, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(callback(this, certificate, chain, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        [Fact]
        public void IsEWSReachable_ReconnectsWhenTheMailboxIsBack()
        {
            var exchangeWebServices = Connect("");
            // Moving the file makes the mailbox unavailable without changing its contents.
            File.Move(MailboxPath, MailboxPath + ".away");
            Assert.False(exchangeWebServices.IsEWSReachable());
            File.Move(MailboxPath + ".away", MailboxPath);
            // The same instance must reconnect by itself once the file is back, without another
            // ConnectToExchangeSrv call.
            Assert.True(exchangeWebServices.IsEWSReachable());
        }

        // Empty needs Exchange2010_SP1: the service must be recreated at the server's version (or the
        // newest for an unknown one), else it deletes item by item, page by page, with the page size.
        [Theory]
        [InlineData("Exchange2010_SP2", 0, true)]
        [InlineData("Exchange2099", 0, true)]
        [InlineData("Exchange2007_SP1", 1, true)]
        [InlineData("Exchange2007_SP1", 0, false)]
        public void EmptySendAndDetetedFolder_EmptiesBothFolders(string strVersion, int iPageSize, bool bEmptied)
        {
            // The same three plain notes go into both folders.
            string strItems = Message("x1", "IPM.Note", "") + Message("x2", "IPM.Note", "") + Message("x3", "IPM.Note", "");
            var exchangeWebServices = Connect("<SentItems>" + strItems + "</SentItems><DeletedItems>" + strItems + "</DeletedItems>", iPageSize, strVersion);
            exchangeWebServices.EmptySendAndDetetedFolder();
            // With Exchange2007_SP1 and page size 1, the three items go one page at a time. With
            // page size 0, nothing is deleted and all 3 remain.
            Assert.Equal(bEmptied ? 0 : 3, Ids("SentItems").Length);
            Assert.Equal(bEmptied ? 0 : 3, Ids("DeletedItems").Length);
        }

        [Fact]
        public void ProcessInboxMessages_AcceptsConferencesDeclinesOtherRequestsDeletesMail()
        {
            // m1 is a request for a1 with conference properties, m2 a plain request for a2, m3 a
            // plain note, and m4 a cancellation for a1.
            var exchangeWebServices = Connect("<Inbox>" + Message("m1", "IPM.Schedule.Meeting.Request", "a1", Conference)
                + Message("m2", "IPM.Schedule.Meeting.Request", "a2") + Message("m3", "IPM.Note", "")
                + Message("m4", "IPM.Schedule.Meeting.Canceled", "a1") + "</Inbox><Calendar>"
                + Appointment("a1", "Single", "2026-12-14T10:00:00") + Appointment("a2", "Single", "2026-12-14T12:00:00") + "</Calendar>");

            Assert.True(exchangeWebServices.ProcessInboxMessages());

            // Only the cancellation stays, left for GetCancelledMeetings. m2 and m3 leave without
            // reaching DeletedItems.
            Assert.Equal(new[] { "m4" }, Ids("Inbox"));
            // a1 stays because its request was accepted; a2 is gone because its request was
            // declined.
            Assert.Equal(new[] { "a1" }, Ids("Calendar"));
            Assert.Equal(new[] { "m1" }, Ids("DeletedItems"));
            // Exactly one reply is written, without checking which request it answers.
            Assert.Single(Ids("SentItems"));
            sBRIDGIT_CONFERENCE[] conferences;
            // Range bounds are OLE Automation dates, a 24-hour window on 14 December.
            exchangeWebServices.GetMeetingsInRange(new DateTime(2026, 12, 14).ToOADate(), new DateTime(2026, 12, 15).ToOADate(), out conferences);
            Assert.Equal("RoomX", Assert.Single(conferences).csConferenceName);
            Assert.Equal("px", conferences[0].csConferencePassword);
        }

        [Fact]
        public void Walks_FailWithoutAPageSize()
        {
            var exchangeWebServices = Connect("<Inbox>" + Message("m3", "IPM.Note", "") + Message("m4", "IPM.Schedule.Meeting.Canceled", "a1")
                                              + "</Inbox>", 0);
            sBRIDGIT_CONFERENCE[] conferences;
            // With page size 0, the inbox walk fails. ProcessInboxMessages reports false and the
            // inbox keeps both messages.
            Assert.False(exchangeWebServices.ProcessInboxMessages());
            exchangeWebServices.GetCancelledMeetings(out conferences);
            // The array must come back empty rather than null, since Assert.Empty throws on null.
            Assert.Empty(conferences);
            Assert.Equal(new[] { "m3", "m4" }, Ids("Inbox"));
        }

        [Fact]
        public void GetCancelledMeetings_ReadsTheAppointmentTextElseTheMessageProperties()
        {
            var exchangeWebServices = Connect("<Inbox>" + Message("c1", "IPM.Schedule.Meeting.Canceled", "a1")
                + Message("c2", "IPM.Schedule.Meeting.Canceled", "a2", Conference) + Message("m3", "IPM.Note", "") + "</Inbox><Calendar>"
                + Appointment("a1", "Single", "2026-12-14T10:00:00", "<Body>Agenda\nConference name: RoomA\nConference password: pa</Body>")
                + Appointment("a2", "Single", "2026-12-14T12:00:00") + "</Calendar>", 5);
            sBRIDGIT_CONFERENCE[] conferences;
            // Page size 5 covers all three inbox items in one page. The plain note m3 yields no
            // entry, so the result follows inbox order c1, c2.
            exchangeWebServices.GetCancelledMeetings(out conferences);

            Assert.Equal(2, conferences.Length);
            // c1 has no properties, so the values come from the "Conference name:" and "Conference
            // password:" lines of a1's body, and the meeting message id stays empty.
            Assert.Equal(new[] { "", "a1", "RoomA", "pa" }, new[] { conferences[0].csMeetingMessageID, conferences[0].csAppointmentMessageID,
                                                                   conferences[0].csConferenceName, conferences[0].csConferencePassword });
            // c2 carries the properties itself, so its own id is kept and the values come from the
            // message.
            Assert.Equal(new[] { "c2", "a2", "RoomX", "px" }, new[] { conferences[1].csMeetingMessageID, conferences[1].csAppointmentMessageID,
                                                                    conferences[1].csConferenceName, conferences[1].csConferencePassword });
        }

        [Fact]
        public void GetMeetingsInRange_PrefersTheBodyTextAndGivesTypeAndDates()
        {
            // a1 has both properties and body text, a2 only properties, a3 is a recurring master
            // on the same day, and a4 falls outside the range.
            var exchangeWebServices = Connect("<Calendar>"
                + Appointment("a1", "Occurrence", "2026-12-14T10:00:00", Conference + "<Body>Conference name: RoomA\nConference password: pa</Body>")
                + Appointment("a2", "Exception", "2026-12-14T12:00:00", Conference) + Appointment("a3", "RecurringMaster", "2026-12-14T12:00:00")
                + Appointment("a4", "Single", "2026-12-20T12:00:00") + "</Calendar>");
            sBRIDGIT_CONFERENCE[] conferences;

            Assert.True(exchangeWebServices.GetMeetingsInRange(new DateTime(2026, 12, 14).ToOADate(), new DateTime(2026, 12, 15).ToOADate(), out conferences));

            // Only a1 and a2 are returned; the master a3 is left out even though it falls inside
            // the window.
            Assert.Equal(2, conferences.Length);
            // For a1, the body text wins over its extended properties.
            Assert.Equal(new[] { "", "a1", "RoomA", "pa" }, new[] { conferences[0].csMeetingMessageID, conferences[0].csAppointmentMessageID,
                                                                   conferences[0].csConferenceName, conferences[0].csConferencePassword });
            // The asserted type numbers are 3 for the Occurrence row and 4 for the Exception row.
            Assert.Equal(3, conferences[0].iAppointmentType);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0).ToOADate(), conferences[0].dtConferenceStartDate);
            Assert.Equal(new DateTime(2026, 12, 14, 11, 0, 0).ToOADate(), conferences[0].dtConferenceEndDate);
            Assert.Equal(new[] { "RoomX", "px" }, new[] { conferences[1].csConferenceName, conferences[1].csConferencePassword });
            Assert.Equal(4, conferences[1].iAppointmentType);
            // A window with no appointments gives an empty array.
            exchangeWebServices.GetMeetingsInRange(new DateTime(2026, 12, 1).ToOADate(), new DateTime(2026, 12, 2).ToOADate(), out conferences);
            Assert.Empty(conferences);
        }

        [Fact]
        public void DeleteAppointment_HardDeletesTheCalendarItem()
        {
            var exchangeWebServices = Connect("<Calendar>" + Appointment("a1", "Single", "2026-12-14T10:00:00") + "</Calendar>");
            // A fresh instance that never connected has no service, so the delete fails and a1
            // stays.
            Assert.False(new ExchangeWebServices().DeleteAppointment("a1"));
            Assert.True(exchangeWebServices.DeleteAppointment("a1"));
            Assert.Empty(Ids("Calendar"));
        }

        [Fact]
        public void DeleteMeetingMsg_HardDeletesTheMessage()
        {
            var exchangeWebServices = Connect("<Inbox>" + Message("c1", "IPM.Schedule.Meeting.Canceled", "a1") + Message("m3", "IPM.Note", "") + "</Inbox>");
            // The return value is not checked; only the file is.
            exchangeWebServices.DeleteMeetingMsg("c1");
            Assert.Equal(new[] { "m3" }, Ids("Inbox"));
        }

        [Theory]
        [InlineData("ann lee", "ann@test")]   // resolves to two, one of them exact
        [InlineData("Ann", null)]             // resolves to two, none exact
        [InlineData("Bob", null)]
        [InlineData("", null)]
        public void SendEmail_SendsToTheExactlyResolvedContact(string strContact, string strExpectedTo)
        {
            // Both contacts share the first word, so a partial name resolves to two entries.
            var exchangeWebServices = Connect("<Contacts><Item Id='k1' Name='Ann Leeds' Address='leeds@test'/>"
                                              + "<Item Id='k2' Name='Ann Lee' Address='ann@test'/></Contacts>");
            // SendEmail reports true only when a single exact match exists, as in the first row,
            // where case is ignored.
            Assert.Equal(strExpectedTo != null, exchangeWebServices.SendEmail("Subject", "Body", strContact));
            XElement sentItems = XDocument.Load(MailboxPath).Root.Element("SentItems");
            // The null-conditional chain yields null when nothing was sent, matching the null
            // expected address.
            Assert.Equal(strExpectedTo, (string)sentItems?.Element("Item")?.Attribute("To"));
        }
    }
}
