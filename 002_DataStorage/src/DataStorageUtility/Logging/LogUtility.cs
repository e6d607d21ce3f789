using System;
using System.Diagnostics;

namespace DataStorageUtility.Logging
{
    /// <summary>
    /// Writes the service's log lines to the trace listeners of the running program.
    /// </summary>
    public static class LogUtility
    {
        public static void logComment(string comment)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + comment);
        }

        public static void logException(Exception ex)
        {
            logComment("EXCEPTION: " + ex);
        }
    }
}
