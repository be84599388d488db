// Example caller of the PelmeTor library: it does the meeting back end's part. It connects with
// EMAIL PASSWORD HOST [PAGESIZE], then runs one command a line from standard input.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PelmeTor;

class Program
{
    /// <summary>
    /// Returns 2 when there are fewer than three arguments and 0 when standard input ends. An
    /// exception from a command is printed and the loop goes on, but one thrown during the setup
    /// before the loop is not caught.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: Example EMAIL PASSWORD HOST [PAGESIZE]");
            return 2;
        }
        ExchangeWebServices exchangeWebServices = new ExchangeWebServices();
        // PAGESIZE defaults to 100 when there is no fourth argument. A fourth argument that is not
        // a whole number makes int.Parse throw before any command is read.
        exchangeWebServices.SetEWSPageSize(args.Length > 3 ? int.Parse(args[3]) : 100);
        // The connection result is only printed. The command loop runs whether or not the
        // connection succeeded.
        Console.WriteLine("connected: " + exchangeWebServices.ConnectToExchangeSrv(args[0], args[1], args[0], "", args[2]));

        string strLine;
        while ((strLine = Console.ReadLine()) != null)
        {
            // Words, or "quoted words" for text with spaces.
            string[] strWords = Regex.Matches(strLine, "\"([^\"]*)\"|\\S+")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            if (strWords.Length == 0)
                continue;
            // An unreachable server only prints a warning; the command is still attempted.
            if (!exchangeWebServices.IsEWSReachable())
                Console.WriteLine("the Exchange server can't be reached");
            // A missing argument word makes RunCommand index past the end of the array, and a
            // malformed date makes DateTime.Parse throw. Both exceptions land here, so one bad
            // line never ends the loop.
            try
            {
                RunCommand(exchangeWebServices, strWords);
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
            }
        }
        return 0;
    }

    static void RunCommand(ExchangeWebServices exchangeWebServices, string[] strWords)
    {
        sBRIDGIT_CONFERENCE[] conferences;
        // The first word picks the command and the words after it are its arguments. Words beyond
        // those a command reads are ignored.
        switch (strWords[0])
        {
            case "inbox":
                Console.WriteLine("processed: " + exchangeWebServices.ProcessInboxMessages());
                break;
            case "cancelled":
                exchangeWebServices.GetCancelledMeetings(out conferences);
                PrintConferences(conferences);
                break;
            case "meetings":
                // Dates are parsed with the invariant culture, so the accepted format does not
                // depend on the machine's locale. ToOADate turns each one into an OLE Automation
                // day number, the same kind of value the records carry, where a midnight time
                // gives a whole number.
                bool bRet = exchangeWebServices.GetMeetingsInRange(DateTime.Parse(strWords[1], CultureInfo.InvariantCulture).ToOADate(),
                                                                   DateTime.Parse(strWords[2], CultureInfo.InvariantCulture).ToOADate(), out conferences);
                Console.WriteLine("result: " + bRet);
                PrintConferences(conferences);
                break;
            case "delete-appointment":
                Console.WriteLine("deleted: " + exchangeWebServices.DeleteAppointment(strWords[1]));
                break;
            case "delete-message":
                exchangeWebServices.DeleteMeetingMsg(strWords[1]);
                Console.WriteLine("deleted");
                break;
            case "empty":
                exchangeWebServices.EmptySendAndDetetedFolder();
                Console.WriteLine("emptied");
                break;
            case "send":
                // The words are passed out of their typed order. The line send X Y Z calls
                // SendEmail(Y, Z, X).
                Console.WriteLine("sent: " + exchangeWebServices.SendEmail(strWords[2], strWords[3], strWords[1]));
                break;
            default:
                Console.WriteLine("unknown command: " + strWords[0]);
                break;
        }
    }

    static void PrintConferences(sBRIDGIT_CONFERENCE[] conferences)
    {
        Console.WriteLine(conferences.Length + " record(s)");
        foreach (sBRIDGIT_CONFERENCE conference in conferences)
        {
            // Start and end are printed as raw OLE Automation numbers, not as formatted dates.
            Console.WriteLine("  message=" + conference.csMeetingMessageID + " appointment=" + conference.csAppointmentMessageID
                              + " type=" + conference.iAppointmentType + " start=" + conference.dtConferenceStartDate
                              + " end=" + conference.dtConferenceEndDate + " name=" + conference.csConferenceName
                              + " password=" + conference.csConferencePassword);
        }
    }
}
