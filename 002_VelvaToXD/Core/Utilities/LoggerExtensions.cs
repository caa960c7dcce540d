using System;
using NLog;

namespace VelvaTo.Core.Utilities
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Logs the exception with the message at Error level; the form the helpers call with named
        /// arguments (_ex:, _message:).
        /// </summary>
        public static void Error(this Logger logger, Exception _ex, string _message)
        {
            logger.Error(_ex, _message);
        }
    }
}
