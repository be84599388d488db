// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices), which no registry here serves,
// and for the Exchange server behind it. Only the members that PelmeTor calls are here. The server
// is a folder of mailbox files, one <email>.xml a mailbox, in the folder named by the environment
// variable EXCHANGE_STANDIN_DIR (the current directory when it is not set): every request reads
// the file and every change writes it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);
}

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }
    public enum WellKnownFolderName { Inbox, Calendar, SentItems, DeletedItems, Contacts }
    public enum ResolveNameSearchLocation { ContactsThenDirectory }

    public class ServiceRequestException : Exception { public ServiceRequestException(string message) : base(message) { } }
    public class ServiceResponseException : Exception { public ServiceResponseException(string message) : base(message) { } }
    public class ServiceVersionException : Exception { public ServiceVersionException(string message) : base(message) { } }
    public class ServiceObjectPropertyException : Exception { public ServiceObjectPropertyException(string message) : base(message) { } }
    public class AutodiscoverLocalException : Exception { public AutodiscoverLocalException(string message) : base(message) { } }

    public abstract class ExchangeCredentials { }

    public class WebCredentials : ExchangeCredentials
    {
        internal readonly string m_strUser, m_strPassword;
        public WebCredentials(string username, string password) { m_strUser = username; m_strPassword = password; }
    }

    public class ExchangeServerInfo { public string VersionString { get; internal set; } }

    public class FolderId
    {
        internal readonly WellKnownFolderName m_name;
        public FolderId(WellKnownFolderName folderName) { m_name = folderName; }
    }

    public class NameResolution
    {
        public EmailAddress Mailbox { get; internal set; }
    }

    public class NameResolutionCollection : IEnumerable<NameResolution>
    {
        internal readonly List<NameResolution> m_resolutions = new List<NameResolution>();
        public IEnumerator<NameResolution> GetEnumerator() { return m_resolutions.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion) { RequestedServerVersion = requestedServerVersion; }

        public ExchangeVersion RequestedServerVersion { get; private set; }
        public ExchangeCredentials Credentials { get; set; }
        public Uri Url { get; set; }
        public ExchangeServerInfo ServerInfo { get; internal set; }

        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            XDocument mailbox = MailboxStore.Load(emailAddress);
            // The callback is asked about the mailbox file's URL on every call here, and a false
            // answer fails the lookup. EWS calls it only when Autodiscover is redirected.
            if (mailbox == null || (string)mailbox.Root.Attribute("Autodiscover") != "true"
                || !validateRedirectionUrlCallback((string)mailbox.Root.Attribute("Url")))
            {
                throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
            }
            Url = new Uri((string)mailbox.Root.Attribute("Url"));
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, SearchFilter searchFilter, ItemView view)
        {
            List<XElement> matches = MailboxStore.Folder(MailboxStore.Open(this), parentFolderName).Elements("Item")
                .Where(e => searchFilter == null || searchFilter.Matches(e)).ToList();
            // The view's PropertySet is not read, so found items carry no extended properties
            // here. EWS returns the extended properties the view's set names.
            return new FindItemsResults<Item>(matches.Skip(view.Offset).Take(view.m_iPageSize).Select(e => Item.FromElement(this, e)),
                                              view.Offset + view.m_iPageSize < matches.Count);
        }

        public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
        {
            XDocument mailbox = MailboxStore.Open(this);
            foreach (Item item in items)
            {
                item.Load(MailboxStore.Find(mailbox, item.Id.ToString()), propertySet);
            }
        }

        public NameResolutionCollection ResolveName(string nameToResolve, IEnumerable<FolderId> parentFolderIds,
                                                    ResolveNameSearchLocation searchScope, bool returnContactDetails)
        {
            if (string.IsNullOrEmpty(nameToResolve))
                throw new ArgumentException("The name to resolve is empty.", "nameToResolve");
            XDocument mailbox = MailboxStore.Open(this);
            var resolutions = new NameResolutionCollection();
            // Only the listed folders are searched, by a prefix of the name or address, and
            // returnContactDetails is ignored. EWS with ContactsThenDirectory also searches the
            // directory.
            foreach (FolderId folder in parentFolderIds)
            {
                foreach (XElement contact in MailboxStore.Folder(mailbox, folder.m_name).Elements("Item"))
                {
                    var address = new EmailAddress((string)contact.Attribute("Name") ?? "", (string)contact.Attribute("Address") ?? "");
                    if (address.Name.StartsWith(nameToResolve, StringComparison.OrdinalIgnoreCase)
                        || address.Address.StartsWith(nameToResolve, StringComparison.OrdinalIgnoreCase))
                    {
                        resolutions.m_resolutions.Add(new NameResolution { Mailbox = address });
                    }
                }
            }
            return resolutions;
        }
    }

    /// <summary>The stand-in server: reads and writes the mailbox files.</summary>
    internal static class MailboxStore
    {
        internal static XDocument Load(string strEmail)
        {
            string strPath = Path.GetFullPath(Path.Combine(Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_DIR") ?? ".", strEmail + ".xml"));
            return File.Exists(strPath) ? XDocument.Load(strPath, LoadOptions.SetBaseUri) : null;
        }

        // A request reaches the mailbox of the credentials' user when the password and the URL fit.
        internal static XDocument Open(ExchangeService service)
        {
            var credentials = service.Credentials as WebCredentials;
            XDocument mailbox = credentials == null ? null : Load(credentials.m_strUser);
            if (mailbox == null || (string)mailbox.Root.Attribute("Password") != credentials.m_strPassword || service.Url == null
                || !string.Equals(service.Url.OriginalString, (string)mailbox.Root.Attribute("Url"), StringComparison.OrdinalIgnoreCase))
            {
                throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.");
            }
            if (service.ServerInfo == null)
                service.ServerInfo = new ExchangeServerInfo { VersionString = (string)mailbox.Root.Attribute("Version") };
            return mailbox;
        }

        internal static void Save(XDocument mailbox)
        {
            mailbox.Save(new Uri(mailbox.BaseUri).LocalPath);
        }

        // One request that changes the mailbox: read, changed, written back.
        internal static void Change(ExchangeService service, Action<XDocument> change)
        {
            XDocument mailbox = Open(service);
            change(mailbox);
            Save(mailbox);
        }

        internal static XElement NewItem(string strItemClass, string strSubject, string strTo)
        {
            return new XElement("Item", new XAttribute("Id", Guid.NewGuid().ToString("N")), new XAttribute("ItemClass", strItemClass),
                                new XAttribute("Subject", strSubject ?? ""), new XAttribute("To", strTo ?? ""));
        }

        internal static XElement Folder(XDocument mailbox, WellKnownFolderName name)
        {
            XElement folder = mailbox.Root.Element(name.ToString());
            if (folder == null)
                mailbox.Root.Add(folder = new XElement(name.ToString()));
            return folder;
        }

        internal static XElement Find(XDocument mailbox, string strId)
        {
            XElement item = mailbox.Root.Elements().Elements("Item").FirstOrDefault(e => (string)e.Attribute("Id") == strId);
            if (item == null)
                throw new ServiceResponseException("The specified object was not found in the store.");
            return item;
        }
    }
}
