/*
 * Builds conference records from Exchange items by reading a meeting message or a calendar
 * appointment into a caller-owned sBRIDGIT_CONFERENCE passed by ref. Both public paths reset the
 * record first. They then copy the BridgitProperties fields from the item's extended properties or
 * from an appointment's body text, and add the appointment's id, type and time span. Derived
 * classes get the shared ExchangeWebServices wrapper and a FolderEnumerator built on it, and use
 * these helpers as per-item callbacks.
 */
using System;
using libSMARTLogCLIWrapper;
using Microsoft.Exchange.WebServices.Data;

namespace PelmeTor
{
    internal abstract class ExchangeMailFolder
    {
        protected FolderEnumerator m_folderEnumerator;
        protected ExchangeWebServices m_ExchangeWebService;

        protected ExchangeMailFolder(ExchangeWebServices exchangeWebService)
        {
            m_folderEnumerator = new FolderEnumerator(exchangeWebService);
            m_ExchangeWebService = exchangeWebService;
        }


        /// <summary>
        /// The item must be a MeetingMessage, or the cast below throws. When no associated
        /// appointment is found, the appointment id, type and dates keep whatever Reset and the
        /// message properties left in them. The meeting message id is set in either case.
        /// </summary>
        protected void GetConferenceInfoFromMeeting(Item item, ref sBRIDGIT_CONFERENCE bridgitConference)
        {
            bridgitConference.Reset();
            GetConferenceInfoFromMessageProps(item, ref bridgitConference);

            var appointment = m_ExchangeWebService.GetAssociatedAppointment((MeetingMessage)item);
            if (appointment != null)
            {
                AddAppointmentPropsToConferenceInfo(appointment, ref bridgitConference);
            }
            bridgitConference.csMeetingMessageID = item.Id.ToString();
        }


        /// <summary>
        /// The body text is tried first, and the extended properties are read only when the text
        /// holds no BridgitProperties, so one source never overwrites the other. The meeting
        /// message id is cleared because an appointment has no meeting message.
        /// </summary>
        protected void GetConferenceInfoFromAppointment(Appointment item, ref sBRIDGIT_CONFERENCE bridgitConference)
        {
            bridgitConference.Reset();
            if (!GetConferenceInfoFromAppointmentText(item, ref bridgitConference))
            {
                GetConferenceInfoFromMessageProps(item, ref bridgitConference);
            }
            AddAppointmentPropsToConferenceInfo(item, ref bridgitConference);
            bridgitConference.csMeetingMessageID = "";
        }


        /// <summary>
        /// Gives the numeric code stored in iAppointmentType: Single is 1, RecurringMaster 2,
        /// Occurrence 3 and Exception 4. Any other value gives 0 and an error log.
        /// </summary>
        protected int MapAppointmentTypeToInt(AppointmentType appointmentType)
        {
            switch (appointmentType)
            {
                case AppointmentType.Single:
                    return 1;
                case AppointmentType.RecurringMaster:
                    return 2;
                case AppointmentType.Occurrence:
                    return 3;
                case AppointmentType.Exception:
                    return 4;
                default:
                    Logger.Log(PBLogLevel.LOG_ERROR, "Unknown appointment type " + appointmentType);
                    return 0;
            }
        }

        #region Private Methods

        private void GetConferenceInfoFromMessageProps(Item item, ref sBRIDGIT_CONFERENCE bridgitConference)
        {
            var bridgitProperties = new BridgitProperties(item.ExtendedProperties);
            bridgitProperties.CopyBriditProperties(ref bridgitConference);
        }


        private void AddAppointmentPropsToConferenceInfo(Appointment appointment, ref sBRIDGIT_CONFERENCE bridgitConference)
        {
            bridgitConference.csAppointmentMessageID = appointment.Id.ToString();
            bridgitConference.iAppointmentType = MapAppointmentTypeToInt(appointment.AppointmentType);
            // ToOADate stores each time as an OLE Automation day count, with the time of day as
            // the fraction, so six in the evening adds 0.75 to the day number.
            bridgitConference.dtConferenceStartDate = appointment.Start.ToOADate();
            bridgitConference.dtConferenceEndDate = appointment.End.ToOADate();
        }

        private bool GetConferenceInfoFromAppointmentText(Appointment appointment, ref sBRIDGIT_CONFERENCE bridgitConference)
        {
            var bridgitProperties = new BridgitProperties(appointment.Body.Text);
            if (bridgitProperties.HasBridgitProperties())
            {
                bridgitProperties.CopyBriditProperties(ref bridgitConference);
                return true;
            }
            return false;
        }
        #endregion
    }
}
