/*
 * Writes driver log lines to Trace, using the level's name as the category.
 */
using System.Diagnostics;

namespace QUAROVIK
{
    /// <summary>
    /// The driver's log, written through System.Diagnostics.Trace.
    /// </summary>
    internal static class JYLog
    {
        public static void Print(string format, params object[] args)
        {
            Print(JYLogLevel.INFO, format, args);
        }

        public static void Print(JYLogLevel level, string format, params object[] args)
        {
            // With no arguments the format is written as is, so its braces need no escaping.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            Trace.WriteLine(message, level.ToString());
        }
    }
}
