// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices): items, folders, views, search
// filters and property sets, working on the file-backed stand-in server in ExchangeService.cs. A
// mailbox file names an extended property by its name alone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum AppointmentType { Single, Occurrence, Exception, RecurringMaster }
    public enum DeleteMode { HardDelete }
    public enum ConflictResolutionMode { AlwaysOverwrite }
    public enum BasePropertySet { FirstClassProperties }
    public enum MapiPropertyType { Boolean, String }

    public class ItemId
    {
        readonly string m_strUniqueId;
        public ItemId(string uniqueId) { m_strUniqueId = uniqueId; }
        public override string ToString() { return m_strUniqueId; }
    }

    public class MessageBody
    {
        public MessageBody(string text) { Text = text; }
        public string Text { get; set; }
    }

    public class EmailAddress
    {
        public EmailAddress(string name, string address) { Name = name; Address = address; }
        public string Name { get; set; }
        public string Address { get; set; }
    }

    public class EmailAddressCollection
    {
        internal readonly List<string> m_addresses = new List<string>();
        public void Add(string smtpAddress) { m_addresses.Add(smtpAddress); }
    }

    public class Item
    {
        internal ExchangeService m_service;
        // The summary that a find gives (the item's attributes), or a new item's own properties.
        internal XElement m_element = new XElement("Item");
        MessageBody m_body;
        readonly ExtendedPropertyCollection m_extendedProperties = new ExtendedPropertyCollection();

        internal static Item FromElement(ExchangeService service, XElement element)
        {
            Item item;
            switch ((string)element.Attribute("ItemClass"))
            {
                case "IPM.Note": item = new EmailMessage(); break;
                case "IPM.Schedule.Meeting.Request": item = new MeetingRequest(); break;
                case "IPM.Schedule.Meeting.Canceled": item = new MeetingCancellation(); break;
                case "IPM.Appointment": item = new Appointment(); break;
                default: item = new Item(); break;
            }
            item.m_service = service;
            item.m_element = new XElement("Item", element.Attributes());
            return item;
        }

        internal string Attribute(string strName) { return (string)m_element.Attribute(strName); }

        // Loads the body and the extended properties that the set names.
        internal void Load(XElement element, PropertySet propertySet)
        {
            m_body = new MessageBody((string)element.Element("Body") ?? "");
            foreach (PropertyDefinitionBase definition in propertySet == null ? new PropertyDefinitionBase[0] : propertySet.m_additional)
            {
                XElement property = element.Elements("ExtendedProperty").FirstOrDefault(p => (string)p.Attribute("Name") == definition.m_strName);
                if (property != null)
                    m_extendedProperties.m_values[definition.m_strName] = (string)property.Attribute("Value");
            }
        }

        public ItemId Id { get { return new ItemId(Attribute("Id")); } }
        public string Subject { get { return Attribute("Subject"); } set { m_element.SetAttributeValue("Subject", value); } }
        public ExtendedPropertyCollection ExtendedProperties { get { return m_extendedProperties; } }

        public MessageBody Body
        {
            get
            {
                if (m_body == null)
                    throw new ServiceObjectPropertyException("You must load or assign this property before you can read its value.");
                return m_body;
            }
            set { m_body = value; }
        }

        // Loads the first-class properties (the body), no extended properties.
        public static Item Bind(ExchangeService service, ItemId id)
        {
            XElement element = MailboxStore.Find(MailboxStore.Open(service), id.ToString());
            Item item = FromElement(service, element);
            item.Load(element, null);
            return item;
        }

        public void Delete(DeleteMode deleteMode)
        {
            MailboxStore.Change(m_service, mailbox => MailboxStore.Find(mailbox, Id.ToString()).Remove());
        }
    }

    public class EmailMessage : Item
    {
        internal EmailMessage() { }
        public EmailMessage(ExchangeService service) { m_service = service; }

        public EmailAddress Sender { get { return new EmailAddress(Attribute("SenderName"), Attribute("SenderAddress")); } }
        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();

        // A copy goes to Sent Items, and the message into the Inbox of each recipient that has a mailbox file.
        public void SendAndSaveCopy()
        {
            XElement message = MailboxStore.NewItem("IPM.Note", Subject, string.Join(";", ToRecipients.m_addresses));
            message.SetAttributeValue("SenderAddress", ((WebCredentials)m_service.Credentials).m_strUser);
            // Reading Body throws here when no body was assigned, so this stub cannot send a
            // message without a body, which EWS can.
            message.Add(new XElement("Body", Body.Text));
            MailboxStore.Change(m_service, mailbox => MailboxStore.Folder(mailbox, WellKnownFolderName.SentItems).Add(message));
            foreach (string strAddress in ToRecipients.m_addresses)
            {
                XDocument recipient = MailboxStore.Load(strAddress);
                if (recipient != null)
                {
                    MailboxStore.Folder(recipient, WellKnownFolderName.Inbox).Add(new XElement(message));
                    MailboxStore.Save(recipient);
                }
            }
        }
    }

    public class MeetingMessage : EmailMessage
    {
        public ItemId AssociatedAppointmentId { get { return new ItemId(Attribute("AssociatedAppointmentId")); } }
    }

    public class MeetingCancellation : MeetingMessage { }

    public class MeetingRequest : MeetingMessage
    {
        /// <summary>
        /// These return nothing here, where EWS returns CalendarActionResults.
        /// </summary>
        public void Accept(bool sendResponse) { Respond(true, sendResponse); }
        public void Decline(bool sendResponse) { Respond(false, sendResponse); }

        // Accepting marks the appointment accepted, declining removes it; either moves the request
        // to Deleted Items and, with sendResponse, puts the response in Sent Items.
        void Respond(bool bAccept, bool sendResponse)
        {
            MailboxStore.Change(m_service, mailbox =>
            {
                XElement appointment = MailboxStore.Folder(mailbox, WellKnownFolderName.Calendar).Elements("Item")
                    .FirstOrDefault(e => (string)e.Attribute("Id") == AssociatedAppointmentId.ToString());
                if (bAccept)
                    appointment?.SetAttributeValue("ResponseType", "Accept");
                else
                    appointment?.Remove();
                XElement request = MailboxStore.Find(mailbox, Id.ToString());
                request.Remove();
                MailboxStore.Folder(mailbox, WellKnownFolderName.DeletedItems).Add(request);
                if (sendResponse)
                {
                    MailboxStore.Folder(mailbox, WellKnownFolderName.SentItems).Add(MailboxStore.NewItem(
                        bAccept ? "IPM.Schedule.Meeting.Resp.Pos" : "IPM.Schedule.Meeting.Resp.Neg",
                        (bAccept ? "Accepted: " : "Declined: ") + Subject, Attribute("SenderAddress")));
                }
            });
        }
    }

    public class Appointment : Item
    {
        public DateTime Start { get { return (DateTime)m_element.Attribute("Start"); } }
        public DateTime End { get { return (DateTime)m_element.Attribute("End"); } }

        public AppointmentType AppointmentType
        {
            get { return (AppointmentType)Enum.Parse(typeof(AppointmentType), Attribute("AppointmentType") ?? "Single"); }
        }

        public static new Appointment Bind(ExchangeService service, ItemId id)
        {
            return (Appointment)Item.Bind(service, id);
        }

        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            // Only the body is written back here. EWS Update saves every property changed on the
            // item.
            MailboxStore.Change(m_service, mailbox => MailboxStore.Find(mailbox, Id.ToString()).SetElementValue("Body", Body.Text));
        }
    }

    public class Folder
    {
        internal ExchangeService m_service;
        internal WellKnownFolderName m_name;

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            MailboxStore.Open(service);
            return new Folder { m_service = service, m_name = name };
        }

        /// <summary>
        /// deleteSubFolders and deleteMode are ignored and only the folder's items are removed. EWS
        /// with deleteSubFolders true also deletes the subfolders.
        /// </summary>
        public void Empty(DeleteMode deleteMode, bool deleteSubFolders)
        {
            if (m_service.RequestedServerVersion < ExchangeVersion.Exchange2010_SP1)
                throw new ServiceVersionException("Folder.Empty is only valid for Exchange2010_SP1 or later.");
            MailboxStore.Change(m_service, mailbox => MailboxStore.Folder(mailbox, m_name).Elements("Item").Remove());
        }
    }

    public class CalendarFolder : Folder
    {
        public static new CalendarFolder Bind(ExchangeService service, WellKnownFolderName name)
        {
            MailboxStore.Open(service);
            return new CalendarFolder { m_service = service, m_name = name };
        }

        // The appointments that overlap the view's range; a recurring master is left out, as the server does.
        public FindItemsResults<Appointment> FindAppointments(CalendarView view)
        {
            // Stored appointments are matched as they are, with no expansion of a recurring series
            // into occurrences as EWS does. A view that ends before it starts simply matches
            // nothing here, where EWS rejects it.
            return new FindItemsResults<Appointment>(MailboxStore.Folder(MailboxStore.Open(m_service), m_name).Elements("Item")
                .Select(e => Item.FromElement(m_service, e)).OfType<Appointment>()
                .Where(a => a.AppointmentType != AppointmentType.RecurringMaster && a.Start < view.m_dtEnd && a.End > view.m_dtStart), false);
        }
    }

    public class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        internal FindItemsResults(IEnumerable<TItem> items, bool moreAvailable)
        {
            Items = new Collection<TItem>(items.ToList());
            MoreAvailable = moreAvailable;
        }

        public Collection<TItem> Items { get; private set; }
        public bool MoreAvailable { get; private set; }
        public IEnumerator<TItem> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ItemView
    {
        internal readonly int m_iPageSize;

        public ItemView(int pageSize)
        {
            if (pageSize < 1)
                throw new ArgumentException("The page size must be at least 1.", "pageSize");
            m_iPageSize = pageSize;
        }

        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public class CalendarView
    {
        internal readonly DateTime m_dtStart, m_dtEnd;
        public CalendarView(DateTime startDate, DateTime endDate) { m_dtStart = startDate; m_dtEnd = endDate; }
        public PropertySet PropertySet { get; set; }
    }

    public abstract class PropertyDefinitionBase { internal string m_strName; }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string strName) { m_strName = strName; }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass");
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        /// <summary>
        /// The set id and MAPI type are dropped, so two definitions with the same name are the same
        /// property here. EWS tells them apart by set id.
        /// </summary>
        public ExtendedPropertyDefinition(Guid propertySetId, string name, MapiPropertyType mapiType) { m_strName = name; }
    }

    public class PropertySet
    {
        internal readonly PropertyDefinitionBase[] m_additional;

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            m_additional = additionalProperties;
        }
    }

    public class ExtendedPropertyCollection
    {
        internal readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        public bool TryGetValue<T>(ExtendedPropertyDefinition propertyDefinition, out T propertyValue)
        {
            string strValue;
            bool bFound = m_values.TryGetValue(propertyDefinition.m_strName, out strValue);
            propertyValue = bFound ? (T)Convert.ChangeType(strValue, typeof(T), CultureInfo.InvariantCulture) : default(T);
            return bFound;
        }
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(XElement item);

        public class IsEqualTo : SearchFilter
        {
            readonly PropertyDefinitionBase m_property;
            readonly object m_value;

            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value)
            {
                m_property = propertyDefinition;
                m_value = value;
            }

            internal override bool Matches(XElement item) { return (string)item.Attribute(m_property.m_strName) == m_value.ToString(); }
        }

        public class IsNotEqualTo : IsEqualTo
        {
            public IsNotEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) { }
            internal override bool Matches(XElement item) { return !base.Matches(item); }
        }
    }
}
