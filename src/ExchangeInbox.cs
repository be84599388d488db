/*
 * Handles the service mailbox's Inbox in two passes, split by item class. ProcessInboxMessages
 * visits everything except meeting cancellations. A Bridgit meeting message gets its body, and its
 * linked appointment's body, rebuilt from its conference data and is then accepted. A meeting
 * request without Bridgit data is declined. Every non-Bridgit item is then hard-deleted.
 * ProcessCancelMeetingRequest visits only cancellations and builds an sBRIDGIT_CONFERENCE for each
 * one. It reads the linked appointment first and falls back to the cancellation message itself.
 */
using libSMARTLogCLIWrapper;

using Microsoft.Exchange.WebServices.Data;

namespace PelmeTor
{
    class ExchangeInbox : ExchangeMailFolder
    {
        public ExchangeInbox(ExchangeWebServices exchangeWebService)
            :base(exchangeWebService)
        {
        }



        public bool ProcessInboxMessages()
        {
            // Meeting cancellation requests will be processed separately,
            //  so exclude processing them in this stage
            SearchFilter searchFilter = new SearchFilter.IsNotEqualTo(ItemSchema.ItemClass, "IPM.Schedule.Meeting.Canceled");

            // This enumerator variant only invokes ProcessInboxItem per item and collects nothing;
            // its success flag is returned unchanged.
            bool bRet = m_folderEnumerator.EnumerateAllFolderItems(WellKnownFolderName.Inbox, BridgitProperties.GetBridgitExtendedPropertySet(), searchFilter, new FolderEnumerator.ProcessFolderItem(ProcessInboxItem));

            return bRet;
        }




        public bool ProcessCancelMeetingRequest(out sBRIDGIT_CONFERENCE[] conferences)
        {
            SearchFilter searchFilter = new SearchFilter.IsEqualTo(ItemSchema.ItemClass, "IPM.Schedule.Meeting.Canceled");

            // This variant collects one conference record per matching item, filled by
            // ProcessCancelMeetingItem.
            bool bRet = m_folderEnumerator.EnumerateFolderItems(WellKnownFolderName.Inbox, BridgitProperties.GetBridgitExtendedPropertySet(), searchFilter, new FolderEnumerator.GetMeetingFromFolderItem(ProcessCancelMeetingItem), out conferences);

            return bRet;
        }

        private void ProcessCancelMeetingItem(Item item, ref sBRIDGIT_CONFERENCE bridgitConference)
        {
            // Guards against a search filter that lets other items through; such an item is logged
            // and its conference record is left as the enumerator supplied it.
            if (!ExchangeHelper.IsMeetingCancellation(item))
            {
                Logger.Log(PBLogLevel.LOG_ERROR, "ProcessCancelMeetingItem only handles meeting cancellation request. Check your search filters");
                return;
            }

            MeetingCancellation meetingMsg = (MeetingCancellation)item;

            // Returns null and logs when binding fails, for example when the appointment no longer
            // exists, and the fallback below then applies.
            Appointment bridgitMeeting = m_ExchangeWebService.GetAssociatedAppointment(meetingMsg);
            if (bridgitMeeting != null)
            {
                GetConferenceInfoFromAppointment(bridgitMeeting, ref bridgitConference);
            }

            // Reached both when no appointment was found and when the appointment lacked Bridgit
            // data; in either case the cancellation message is read instead.
            if (!BridgitProperties.HasBridgitProperties(ref bridgitConference))
            {
                GetConferenceInfoFromMeeting(item, ref bridgitConference);
            }
        }


        void ProcessInboxItem(Item item)
        {
            // Cancellations are left for ProcessCancelMeetingRequest, and returning here keeps
            // them from being declined or deleted.
            if (ExchangeHelper.IsMeetingCancellation(item))
            {
                Logger.Log(PBLogLevel.LOG_ERROR, "This is meeting cancellation request. Check your search filters");
                return;
            }

            if (IsValidBridgitMeeting(item))
            {
                // The cast assumes that a valid Bridgit meeting message is a MeetingRequest; any
                // other MeetingMessage type would throw InvalidCastException here.
                HandleMeetingRequest((MeetingRequest)item);
            }
            else
            {
                ProcessNonBridgitMeetings(item);
            }
        }


        // E.g. the meeting created in Bridgit client, sent to Exchange, will end up in the inbox. 
        private bool IsValidBridgitMeeting(Item inboxItem)
        {
            if (ExchangeHelper.IsMeetingMessage(inboxItem))
            {
                BridgitProperties extendedProperties = new BridgitProperties(inboxItem.ExtendedProperties);
                // Both checks must pass: the item must be marked as a Bridgit meeting and must
                // also carry its Bridgit properties.
                return (extendedProperties.IsBridgitMeeting() && extendedProperties.HasBridgitProperties());
            }
            return false;
        }


        private void HandleMeetingRequest(MeetingRequest meetingReqest)
        {
            sBRIDGIT_CONFERENCE conference = new sBRIDGIT_CONFERENCE();

            GetConferenceInfoFromMeeting(meetingReqest, ref conference);
            // The body is rewritten before the accept call below, so it is already in place when
            // the meeting is accepted.
            SetMeetingMessageBodyFromConferenceInfo(meetingReqest, conference);

            // Once all the Bridgit properties have been set, accept this meeting. 
            meetingReqest.Accept(false); 
        }

        private void SetMeetingMessageBodyFromConferenceInfo(MeetingMessage meetingMsg, sBRIDGIT_CONFERENCE bridgitConference)
        {
            string strMsgBody = BridgitProperties.GetMeetingMsgBodyFromProp(bridgitConference);

            // The text is assigned to the message object here; only the associated appointment
            // below is saved back with Update.
            meetingMsg.Body = new MessageBody(strMsgBody);

            Appointment apt = m_ExchangeWebService.GetAssociatedAppointment(meetingMsg);
            if (apt != null)
            {
                apt.Body = new MessageBody(strMsgBody);
                // AlwaysOverwrite replaces the server copy even if it changed after the
                // appointment was bound.
                apt.Update(ConflictResolutionMode.AlwaysOverwrite);
            }

        }



        private void ProcessNonBridgitMeetings(Item inboxItem)
        {
            if (ExchangeHelper.IsMeetingRequest(inboxItem))
            {
                DeclineMeeting((MeetingRequest)inboxItem);
            }
            else
            {
                LogNonBridgitMeeting(inboxItem);
            }

            // Runs after either branch, so every non-Bridgit item is removed from the Inbox
            // permanently.
            inboxItem.Delete(DeleteMode.HardDelete);
        }


        private void DeclineMeeting(MeetingRequest meetingMsg)
        {
            // Passing true sends the decline response to the organizer.
            meetingMsg.Decline(true);
        }

        private void LogNonBridgitMeeting(Item inboxItem)
        {
            // Items that are neither meeting requests nor email messages are deleted without any
            // log entry.
            if (ExchangeHelper.IsEmailMessage(inboxItem))
            {
                EmailMessage email = (EmailMessage)inboxItem;
                Logger.Log(PBLogLevel.LOG_NOTICE, "Received non Bridgit meeting message. Subject:" + email.Subject + " Sender:" + email.Sender.Name);
            }
        }
    }


}
