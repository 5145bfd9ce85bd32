/*
 * Logs errors with their exceptions through one shared log4net logger named "cyviRix.Framework".
 * LogMessage instead writes a warning to whichever logger the caller passes.
 */
using System;
using log4net;

namespace cyviRix.Framework.Util
{
    public static class Logging
    {
        public static ILog MyLogger { get; } = LogManager.GetLogger("cyviRix.Framework");

        public static void LogException(string message, Exception e)
        {
            MyLogger.Error(message, e);
        }

        public static void LogMessage(ILog logger, string message, Exception e)
        {
            logger.Warn(message, e);
        }
    }
}
