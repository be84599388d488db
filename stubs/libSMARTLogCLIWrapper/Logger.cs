// Stand-in for libSMARTLogCLIWrapper, the logging library that no registry here serves: it writes
// one line a message, the level and then the message, to standard error.
using System;

namespace libSMARTLogCLIWrapper
{
    public enum PBLogLevel
    {
        LOG_DUMP,
        LOG_VERBOSE,
        LOG_DEBUG,
        LOG_INFO,
        LOG_NOTICE,
        LOG_WARNING,
        LOG_ERROR
    }

    public static class Logger
    {
        public static void Log(PBLogLevel level, string message)
        {
            Console.Error.WriteLine(level + " " + message);
        }
    }
}
