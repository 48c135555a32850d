/*
 * Appends timestamped lines to a diagnostics file under the user's local application data folder,
 * creating the folder when needed. The exception overload folds the exception text into a single
 * message. A lock serializes writes, and any I/O failure is swallowed, so logging never throws to
 * callers.
 */
using System;
using System.IO;

namespace TalmeNex.Raya.Max
{
    /// <summary>
    /// File logger dla hosta 3ds Max
    /// </summary>
    internal static class RayaLog
    {
        private static readonly object _lock = new object();

        private static string FilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Raya",
                    "max-diag.log");
            }
        }

        public static void Write(string context, Exception ex)
        {
            // ToString includes the exception type, message and stack trace, so an entry can span
            // several lines.
            Write(context + " EXCEPTION: " + (ex == null ? "<null>" : ex.ToString()));
        }

        public static void Write(string msg)
        {
            try
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                lock (_lock)
                {
                    File.AppendAllText(
                        path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
