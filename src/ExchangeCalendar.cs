/*
 * Reads and deletes calendar-side Exchange items for the ExchangeWebServices instance passed in.
 * Reading goes through the inherited folder enumerator: it gets a CalendarView bounded by the two
 * times and calls ProcessCalendarItem once per returned item to fill an sBRIDGIT_CONFERENCE.
 * Deleting binds each item by id against the ExchangeService held by ExchangeWebServices. If no
 * service has been created yet, nothing is bound.
 */
using Microsoft.Exchange.WebServices.Data;
using libSMARTLogCLIWrapper;

using System;
using System.Linq;



namespace PelmeTor
{
    class ExchangeCalendar: ExchangeMailFolder
    {
        public ExchangeCalendar(ExchangeWebServices exchangeWebService)
            :base(exchangeWebService)
        {
        }



        // Retrieves all items from the calendar folder within a view(start time and end time). 
        public bool GetMeetingsInRange( DateTime dtStartTime, DateTime dtEndTIme, out sBRIDGIT_CONFERENCE[] conferences)
        {
            Logger.Log(PBLogLevel.LOG_DEBUG, "Retrieving calendar items within dtStartTime: " + dtStartTime + ", to dtEndTIme:" + dtEndTIme);

            CalendarView cView = new CalendarView(dtStartTime, dtEndTIme);
            // The property set decides which properties each appointment carries when it reaches
            // ProcessCalendarItem.
            cView.PropertySet = BridgitProperties.GetBridgitExtendedPropertySet();
            m_folderEnumerator.EnumerateCalendarItems(cView, new FolderEnumerator.GetMeetingFromFolderItem(ProcessCalendarItem), out conferences);

            // Returns true whatever the enumeration produced, so callers learn the outcome only
            // through conferences.
            return true;
        }

        



        // Deletes a meeting from the calendar, deletes login info from the backend
        public bool DeleteAppointment(string strAppointmentId)
        {
            bool bResult = false;

            ExchangeService exService = m_ExchangeWebService.GetExchangeWebServices();
            if (exService != null)
            {
                // Bind fetches the item from the server, and any exception it raises leaves this
                // method instead of turning into a false result.
                Appointment apptToDelete = Appointment.Bind(exService, new ItemId(strAppointmentId));
                if (apptToDelete != null)
                {
                    // HardDelete removes the item permanently rather than moving it to Deleted
                    // Items.
                    apptToDelete.Delete(DeleteMode.HardDelete);
                    bResult = true;
                    Logger.Log(PBLogLevel.LOG_DUMP, "Deleted BridgitMeeting with id: " + strAppointmentId);
                }

            }

            return bResult;
        }

        // Deletes a meeting from the calendar, deletes login info from the backend
        public void DeleteMeetingMsg(string strMeetingMsgId)
        {
            ExchangeService exService = m_ExchangeWebService.GetExchangeWebServices();
            if (exService != null)
            {
                // The cast throws InvalidCastException when the id names an item that is not a
                // MeetingMessage.
                MeetingMessage meetingMsg = (MeetingMessage)Item.Bind(exService, new ItemId(strMeetingMsgId));
                if (meetingMsg != null)
                {
                    meetingMsg.Delete(DeleteMode.HardDelete); 
                }

            }
        }

        /// <summary>
        /// Matches the GetMeetingFromFolderItem delegate, so the enumerator supplies the conference
        /// record that this method fills.
        /// </summary>
        private void ProcessCalendarItem(Item item, ref sBRIDGIT_CONFERENCE bridgitConference)
        {
            // When the item is not an Appointment, `as` yields null, and that null is passed on.
            Appointment bridgitMeeting = item as Appointment;
            GetConferenceInfoFromAppointment(bridgitMeeting, ref bridgitConference);
        }



    }
}
