/*
 * Owns the single ExchangeService binding for one mailbox and is the entry point the rest of the
 * program calls. The constructor builds the inbox, calendar and garbage-collector helpers with a
 * back-reference to this object, and they reach the binding through GetExchangeWebServices or
 * GetAssociatedAppointment. ConnectToExchangeSrv must run first. It stores the email, password and
 * manual URL, then tries Autodiscover, falls back to the manual URL, tests the binding by opening
 * the Calendar folder, and rebuilds the service once if the server reports another version.
 * IsEWSReachable reuses the stored values to reconnect, and a failed connection leaves m_Service
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Exchange.WebServices.Data;
using Microsoft.Exchange.WebServices.Autodiscover;
using libSMARTLogCLIWrapper;


namespace PelmeTor
{
    public class ExchangeWebServices
    {
        /// <summary>
        /// Null until a connection succeeds, and set back to null whenever CreateAndConnectToEWS
        /// fails.
        /// </summary>
        ExchangeService m_Service = null;
        ExchangeInbox m_ExchangeInbox = null;
        ExchangeCalendar m_ExchangeCalendar = null;
        ExhangeGarbageCollector m_ExchangeGarbageCollector = null;
        /// <summary>
        /// The version the current binding was created with. It starts as Exchange2007_SP1 and is
        /// refreshed by CreateExchangeService from GetServerVersion.
        /// </summary>
        ExchangeVersion m_lastConnectedExchangeVersion;
        /// <summary>
        /// Holds every ExchangeVersion value in declaration order; GetServerVersion matches against
        /// these names and treats the last entry as the newest.
        /// </summary>
        ExchangeVersion[] m_clientsupportedversions = null;
        /// <summary>
        /// Stays 0 until SetEWSPageSize is called; this class only stores the value.
        /// </summary>
        int m_iEWSPageSize;
        string m_strPwd;         
        string m_strEmail;
        /// <summary>
        /// Starts as the manual URL built in ConnectToExchangeSrv and is replaced by the URL
        /// Autodiscover finds when that succeeds.
        /// </summary>
        string m_strEWSURL;

        internal ExchangeService GetExchangeWebServices()
        {
            return m_Service;
        }

        internal Appointment GetAssociatedAppointment(MeetingMessage meetingMsg)
        {
            Appointment bridgitMeeting = null;
            if (m_Service != null)
            {
                try
                {
                    // Follows the message's AssociatedAppointmentId to the calendar item; any
                    // exception is logged and null is returned.
                    bridgitMeeting = Microsoft.Exchange.WebServices.Data.Appointment.Bind(m_Service, meetingMsg.AssociatedAppointmentId);
                }
                catch (System.Exception exError)
                {
                    Logger.Log(PBLogLevel.LOG_ERROR, "Unable to get the associated appointment: " + exError.Message);
                }
            }
            else
            {
                Logger.Log(PBLogLevel.LOG_ERROR, "GetAssociatedAppointment: NULL service");
            }

            return bridgitMeeting;
        }


        /// <summary>
        /// Only builds the helpers and defaults; no server call happens until ConnectToExchangeSrv.
        /// </summary>
        public ExchangeWebServices()
        {
            m_iEWSPageSize =0;
            m_ExchangeInbox = new ExchangeInbox(this);
            m_ExchangeCalendar = new ExchangeCalendar(this);
            m_ExchangeGarbageCollector = new ExhangeGarbageCollector(this);
            m_lastConnectedExchangeVersion = ExchangeVersion.Exchange2007_SP1;
            m_clientsupportedversions = (ExchangeVersion[])Enum.GetValues(typeof(ExchangeVersion));

        }

        public bool ConnectToExchangeSrv(string strUserName, string strPwd, string strEmail,  string strDomainName, string strExchangeServerHostName)  
        {
            Logger.Log(PBLogLevel.LOG_DEBUG, "Trying to connect to Exchange server " + strExchangeServerHostName);

            m_strEWSURL = "https://" + strExchangeServerHostName + "/EWS/Exchange.asmx";
            m_strEmail = strEmail;
            m_strPwd = strPwd;

            return CreateAndConnectToEWS(m_strEmail, m_strPwd, m_strEWSURL);
        }

        public bool IsEWSReachable()
        {

            bool bEWSCreated = true;
            // IsEWSConnected makes a server round trip on every call, so this check is not free.
            if (!IsEWSConnected())
            {
                // Recreate EWS in case of disconnect
                Logger.Log(PBLogLevel.LOG_DEBUG, "Trying to re-create the EWS service due to the connection issue...");
                // Depends on the email, password and URL stored by an earlier ConnectToExchangeSrv
                // call.
                bEWSCreated = CreateAndConnectToEWS(m_strEmail, m_strPwd, m_strEWSURL);
            }
            return bEWSCreated;
        }


        // The scheduler will process new messages/meeting requests in the exchange inbox
        public bool ProcessInboxMessages()
        {
            return m_ExchangeInbox.ProcessInboxMessages();
        }

        public void EmptySendAndDetetedFolder()
        {
            m_ExchangeGarbageCollector.EmptySendAndDeleteFolder();

        }

        // Retreives all calendar items from the selected folder within the date range    
        public bool GetMeetingsInRange(double dwStartTime, double dwEndTime, out sBRIDGIT_CONFERENCE[] conference)
        {

            // OLE Automation dates count days from 30 December 1899, with the fraction as time of
            // day; 1.5 becomes 31 December 1899 at 12:00.
            DateTime dtStartTime = DateTime.FromOADate(dwStartTime);
            DateTime dtEndTIme = DateTime.FromOADate(dwEndTime);

            return m_ExchangeCalendar.GetMeetingsInRange(dtStartTime, dtEndTIme, out conference);
        }

        public bool DeleteAppointment(string strAppointmentId)
        {
            return m_ExchangeCalendar.DeleteAppointment(strAppointmentId);
        }
        
        public void DeleteMeetingMsg(string strMeetingMsgId)
        {
            m_ExchangeCalendar.DeleteMeetingMsg(strMeetingMsgId);
        }
        
        public void GetCancelledMeetings(out sBRIDGIT_CONFERENCE[] conference)
        {
            // Only Inbox items of class IPM.Schedule.Meeting.Canceled are turned into conference
            // records.
            m_ExchangeInbox.ProcessCancelMeetingRequest(out conference);
        }

        //Send Email by Exchnage EWS from current client account.
        public bool SendEmail(string subject, string body, string contactName)
        {
            bool bRet = false;
            string strEmail = GetEmailByContactName(contactName);
            // An empty result means the name did not resolve exactly or the lookup threw, and in
            // both cases nothing is sent.
            if (strEmail.Length > 0)
            {
                try
                {
                    EmailMessage email = new EmailMessage(m_Service);

                    email.Subject = subject;
                    email.Body = new MessageBody(body);
                    email.ToRecipients.Add(strEmail);
                    // SendAndSaveCopy sends the message and keeps a copy in Sent Items; any
                    // exception while building or sending is logged and gives false.
                    email.SendAndSaveCopy();
                    bRet = true;
                }
                catch (Exception Ex)
                {
                    Logger.Log(PBLogLevel.LOG_ERROR, "ExchangeWebServices:: Sending email failed: " + Ex.Message);
                }
            }
            else
            {
                Logger.Log(PBLogLevel.LOG_ERROR, "ExchangeWebServices:: Sending email failed: can NOT resolve the email for user: " + contactName);
            }

            return bRet;
        }

        public void SetEWSPageSize(int iEWSPageSize)
        {
            this.m_iEWSPageSize = iEWSPageSize;
        }

        public int GetEWSPageSize()
        {
            return m_iEWSPageSize;
        }


        #region auxiliary functions

        bool CreateAndConnectToEWS(string strEmail, string strPwd, string strEWSURL)
        {
            bool bValue = CreateEWSByAutoAndMannual(strEmail, strPwd, strEWSURL);
            if (bValue)
            {
                bValue = IsEWSConnected();
                // On first connect the service is built with the default Exchange2007_SP1; after
                // the probe, ServerInfo may report, say, Exchange2010_SP1, which differs, so the
                // service is rebuilt with that version.
                if (bValue && (GetServerVersion() != m_lastConnectedExchangeVersion))
                {
                    Logger.Log(PBLogLevel.LOG_DEBUG, "recreated EWS manually with version: " + GetServerVersion());
                    // m_strEWSURL now holds either the autodiscovered URL or the manual one, so
                    // this rebuild sets the URL directly and skips Autodiscover.
                    bValue = CreateExchangeService(strEmail, strPwd, m_strEWSURL);
                    if (bValue)
                    {
                        bValue = IsEWSConnected();
                    }
                }

            }


            if (bValue == true)
            {
                Logger.Log(PBLogLevel.LOG_DEBUG, "EWS created and connected as version: " + m_lastConnectedExchangeVersion.ToString());
            }
            else
            {
                // Clearing the binding lets methods that check m_Service for null see that no
                // connection exists.
                m_Service = null;
                Logger.Log(PBLogLevel.LOG_ERROR, "EWS created and connected as version: " + m_lastConnectedExchangeVersion.ToString() + " failed");
            }
            return bValue;
            
        }

        bool CreateEWSByAutoAndMannual(string strEmail, string strPwd, string strEWSURL)
        {
            bool bValue = true;

            // An empty URL selects the Autodiscover branch of CreateExchangeService.
            if (CreateExchangeService(strEmail, strPwd, ""))
            {
                Logger.Log(PBLogLevel.LOG_INFO, "EWS service created automatically.");
            }
            else
            {
                
                Logger.Log(PBLogLevel.LOG_WARNING, "EWS service auto creation failed. Trying the mannual URL: " + strEWSURL);
                if (CreateExchangeService(strEmail, strPwd, strEWSURL))
                {
                    Logger.Log(PBLogLevel.LOG_INFO, "EWS service created manually");
                }
                else
                {
                    bValue = false;
                    Logger.Log(PBLogLevel.LOG_ERROR, "EWS service creation by both audo and manual failed");

                }
            }
            return bValue;
        }

        bool CreateExchangeService(string strEmail, string strPwd, string strEWSURL)
        {
            string  strCSException = "";
            try
            {
                // ServicePointManager holds this callback process-wide, so it applies to every
                // HTTPS connection in the application, not only EWS.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);

                // Runs before m_Service is replaced, so the version is read from the previous
                // binding's ServerInfo when one exists.
                m_lastConnectedExchangeVersion = GetServerVersion();
                // Create service binding
                m_Service = new ExchangeService(m_lastConnectedExchangeVersion);
                m_Service.Credentials = new WebCredentials(strEmail, strPwd);
                if (strEWSURL.Length > 0)
                {
                    m_Service.Url = new Uri(strEWSURL);
                }
                else
                {
                    // Autodiscover uses the email address and accepts redirections only when
                    // RedirectionUrlValidationCallback allows them; a failure throws and is
                    // reported below as false.
                    m_Service.AutodiscoverUrl(strEmail, RedirectionUrlValidationCallback);
                    // Keeping the discovered URL lets later rebuilds and reconnects skip
                    // Autodiscover.
                    m_strEWSURL = m_Service.Url.OriginalString;
                    Logger.Log(PBLogLevel.LOG_VERBOSE, "Automatically found the EWS URL: " + m_strEWSURL);
                }
                Logger.Log(PBLogLevel.LOG_INFO, "Service created with version: " + m_lastConnectedExchangeVersion.ToString());

                return true;
            }
            catch (System.Exception exEWS)
            {
                strCSException = exEWS.Message;
            }


            Logger.Log(PBLogLevel.LOG_NOTICE, "SMARTExchangeAPI::CreateExchangeService Error has failed---" + strCSException);
            return false;
        }

        /// <summary>
        /// Binding the Calendar folder serves as the connectivity test, and any exception counts as
        /// not connected.
        /// </summary>
        bool IsEWSConnected()
        {
            if (m_Service != null)
            {
                try
                {
                    // test the binding
                    CalendarFolder.Bind(m_Service, WellKnownFolderName.Calendar);
                    return true;
                }
                catch (System.Exception exConnect)
                {
                    Logger.Log(PBLogLevel.LOG_ERROR, "SMARTExchangeAPI::TestConnection has failed. Probably not an error. EXCEPTION: " + exConnect.Message);
                }
            }
            return false;
        }

        // Determine Exchange version being sent
        ExchangeVersion GetServerVersion()
        {
            if (m_Service == null)
            {
                // Without a binding there is no server information, so the starting default is
                // returned.
                return ExchangeVersion.Exchange2007_SP1;
            }
            
            // Version string is empty at the beginning but is populated after calling AutoDiscoverUrl function
            if (m_Service.ServerInfo == null)
            {                          
                return m_lastConnectedExchangeVersion;
            }
            for (int i = 0; i < m_clientsupportedversions.Length; i++)
            {
                // Matches on the enum name: a VersionString of Exchange2010_SP1 equals
                // ExchangeVersion.Exchange2010_SP1.ToString().
                if (m_clientsupportedversions[i].ToString() == m_Service.ServerInfo.VersionString)
                {
                    return m_clientsupportedversions[i];
                }
            }
            
            //this means, EWS.DLL has to be upgraded to support the newer version of Exchange Server.
            Logger.Log(PBLogLevel.LOG_ERROR, "Version of Exchange Server[" + m_Service.ServerInfo.VersionString + m_strEWSURL + "] is greater than the latest version supported by the client side EWS library[" + m_clientsupportedversions[m_clientsupportedversions.Length - 1] +
                        "If any unexpected error behavior observed, please notify the software provider");
            // An unrecognised server version falls back to the last enum value, which is taken to
            // be the newest the library knows.
            return m_clientsupportedversions[m_clientsupportedversions.Length - 1];
        }

        /// <summary>
        /// Resolves the name of im contact and returns the email. 
        /// </summary>
        /// <param name="ContactName"></param>
        /// <returns> Email if resolved, empty if no email found for user</returns>
        private string GetEmailByContactName(string ContactName)
        {
            string strEmail = "";
            try
            {
                
                List<FolderId> folders = new List<FolderId> { new FolderId(WellKnownFolderName.Contacts) };
                
                // Searches Contacts first and then the directory, without contact details; an
                // exception here is logged and an empty string is returned.
                NameResolutionCollection NResolutions = m_Service.ResolveName(ContactName, folders, ResolveNameSearchLocation.ContactsThenDirectory, false);

                foreach (NameResolution NRes in NResolutions)
                {
                    // Only an exact case-insensitive match on the mailbox name counts; the first
                    // such match wins, and partial matches are ignored.
                    if (NRes.Mailbox.Name.Equals(ContactName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        strEmail = NRes.Mailbox.Address;
                        break;
                    }
                }
 
            }
            catch (Exception Ex)
            {
                Logger.Log(PBLogLevel.LOG_ERROR, "EWS::ResolveNames finding email failed for user: " + ContactName + " ." + Ex.Message);
            }

            return strEmail;
         }

        #endregion




        #region Call back functions
        /// <summary>
        /// Accepts a certificate with no SSL policy errors. When chain errors are the only problem,
        /// it checks each chain status: it rejects a self-signed certificate with UntrustedRoot and
        /// rejects any other non-NoError status. Any other combination of policy errors is
        /// rejected.
        /// </summary>
        static bool CertificateValidationCallBack(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            // If the only errors are in the certificate chain, look at each error to determine the cause.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) &&
                           (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            // A self-signed certificate with an untrusted root could come from anyone, so it is
                            // invalid; such a server's certificate must be installed as a trusted root.
                            return false;
                        }
                        else
                        {
                            if (status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid, so the method returns false.
                                return false;
                            }
                        }
                    }
                }

                // When processing reaches this line, the certificate chain reports no error.
                return true;
            }
            else
            {
                // In all other cases, return false.
                return false;
            }
        }

        /// <summary>
        /// Only the URL scheme is checked, without regard to case, so an https redirection is
        /// accepted and an http one is refused.
        /// </summary>
        private static bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            // Validate the contents of the redirection URL. In this simple validation
            // callback, the redirection URL is considered valid if it is using HTTPS
            // to encrypt the authentication credentials. 
            bool result = false;
            Uri redirectionUri = new Uri(redirectionUrl);

            if (redirectionUri.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
            {
                result = true;
            }
            return result;
        }


        #endregion

}
}
