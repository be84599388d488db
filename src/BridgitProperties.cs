/*
 * Gathers the conference name, the conference password and a meeting flag for one item, through
 * either of two constructors. The extended-property constructor only finds values if the item was
 * loaded with the set from GetBridgitExtendedPropertySet; otherwise the defaults stay. The
 * body-text constructor parses back exactly the labelled lines that GetMeetingMsgBodyFromProp
 * writes. CopyBriditProperties then moves the name and password into an sBRIDGIT_CONFERENCE
 * record.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

namespace PelmeTor
{
    /// <summary>
    /// The conference details that a meeting carries: read from the item's extended properties, or
    /// from the body text that GetMeetingMsgBodyFromProp writes into a meeting and its appointment.
    /// </summary>
    class BridgitProperties
    {
        /// <summary>
        /// The three definitions below share this property set id. Together with its name, it
        /// identifies each property on an item.
        /// </summary>
        static readonly Guid m_propertySetId = new Guid("5A3D1C8E-9B47-4F2A-8E61-2C7B0D94F316");
        static readonly ExtendedPropertyDefinition m_bridgitMeetingDefinition =
            new ExtendedPropertyDefinition(m_propertySetId, "BridgitMeeting", MapiPropertyType.Boolean);
        static readonly ExtendedPropertyDefinition m_conferenceNameDefinition =
            new ExtendedPropertyDefinition(m_propertySetId, "BridgitConferenceName", MapiPropertyType.String);
        static readonly ExtendedPropertyDefinition m_conferencePasswordDefinition =
            new ExtendedPropertyDefinition(m_propertySetId, "BridgitConferencePassword", MapiPropertyType.String);

        /// <summary>
        /// GetMeetingMsgBodyFromProp writes these labels and the body-text constructor searches for
        /// them. Changing either one stops bodies written with the old text from being read.
        /// </summary>
        const string m_strNameLabel = "Conference name:";
        const string m_strPasswordLabel = "Conference password:";

        /// <summary>
        /// The defaults are: not a Bridgit meeting, an empty name and an empty password. An absent
        /// property or line leaves them unchanged, and neither string field is ever null.
        /// </summary>
        bool m_bIsBridgitMeeting;
        string m_strConferenceName = "";
        string m_strConferencePassword = "";

        public static PropertySet GetBridgitExtendedPropertySet()
        {
            return new PropertySet(BasePropertySet.FirstClassProperties, m_bridgitMeetingDefinition,
                                   m_conferenceNameDefinition, m_conferencePasswordDefinition);
        }

        public BridgitProperties(ExtendedPropertyCollection extendedProperties)
        {
            string strValue;
            // When the flag is absent, TryGetValue sets the field to false, the same as an
            // explicit false.
            extendedProperties.TryGetValue(m_bridgitMeetingDefinition, out m_bIsBridgitMeeting);
            if (extendedProperties.TryGetValue(m_conferenceNameDefinition, out strValue))
                m_strConferenceName = strValue ?? "";
            if (extendedProperties.TryGetValue(m_conferencePasswordDefinition, out strValue))
                m_strConferencePassword = strValue ?? "";
        }

        // Reads the labelled lines; other lines of the text are passed over.
        public BridgitProperties(string strBodyText)
        {
            // Splitting on '\n' leaves a carriage return at the end of each line of a CR LF body,
            // which Trim removes. For the line "conference NAME:  Team call", the case-insensitive
            // match takes the rest and trims it to "Team call". A later labelled line overwrites
            // an earlier one, and this constructor never sets the meeting flag.
            foreach (string strLine in (strBodyText ?? "").Split('\n'))
            {
                string strTrimmed = strLine.Trim();
                if (strTrimmed.StartsWith(m_strNameLabel, StringComparison.OrdinalIgnoreCase))
                    m_strConferenceName = strTrimmed.Substring(m_strNameLabel.Length).Trim();
                else if (strTrimmed.StartsWith(m_strPasswordLabel, StringComparison.OrdinalIgnoreCase))
                    m_strConferencePassword = strTrimmed.Substring(m_strPasswordLabel.Length).Trim();
            }
        }

        public bool IsBridgitMeeting()
        {
            return m_bIsBridgitMeeting;
        }

        public bool HasBridgitProperties()
        {
            // Only the name counts: a password with an empty name still answers false.
            return m_strConferenceName.Length > 0;
        }

        public static bool HasBridgitProperties(ref sBRIDGIT_CONFERENCE bridgitConference)
        {
            return !string.IsNullOrEmpty(bridgitConference.csConferenceName);
        }

        /// <summary>
        /// Both fields are overwritten, with empty strings when nothing was read.
        /// </summary>
        public void CopyBriditProperties(ref sBRIDGIT_CONFERENCE bridgitConference)
        {
            bridgitConference.csConferenceName = m_strConferenceName;
            bridgitConference.csConferencePassword = m_strConferencePassword;
        }

        public static string GetMeetingMsgBodyFromProp(sBRIDGIT_CONFERENCE bridgitConference)
        {
            // For the name Team call and the password 1234, this gives "Conference name: Team
            // call" and "Conference password: 1234", each followed by CR LF. A null field leaves
            // nothing after the label's space.
            return m_strNameLabel + " " + bridgitConference.csConferenceName + "\r\n"
                 + m_strPasswordLabel + " " + bridgitConference.csConferencePassword + "\r\n";
        }
    }
}
