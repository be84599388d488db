/*
 * Type tests on EWS items. Meeting requests and cancellations are meeting messages, which are
 * email messages, so one item can pass several tests; ask the most specific test first.
 */
using Microsoft.Exchange.WebServices.Data;

namespace PelmeTor
{
    /// <summary>
    /// Tells the EWS type of a folder item.
    /// </summary>
    static class ExchangeHelper
    {
        public static bool IsMeetingCancellation(Item item)
        {
            return item is MeetingCancellation;
        }

        public static bool IsMeetingRequest(Item item)
        {
            return item is MeetingRequest;
        }

        public static bool IsMeetingMessage(Item item)
        {
            return item is MeetingMessage;
        }

        public static bool IsEmailMessage(Item item)
        {
            return item is EmailMessage;
        }
    }
}
