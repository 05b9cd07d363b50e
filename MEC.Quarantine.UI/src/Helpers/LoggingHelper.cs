/*
 * Writes messages to System.Diagnostics trace listeners under a caller's category; ErrorLog also
 * keeps the last error in session state as ERROR_DETAILS.
 */
using System;
using System.Diagnostics;
using System.Web;

namespace MEC.Quarantine.UI.Helpers
{
    internal static class LoggingHelper
    {
        /// <summary>
        /// Write trace
        /// </summary>
        /// <param name="message">Message to log</param>
        public static void FileLog(string message, string category)
        {
            try
            {
                Trace.WriteLine(message, category);
            }
            catch (Exception ex)
            {
                // If a listener throws, one trace of that exception is tried; a second failure
                // propagates.
                Trace.WriteLine(string.Format("Error :: {0}", ex), category);
            }
        }

        public static void ErrorLog(string errorCode, string message, string category)
        {
            FileLog(string.Format("ERROR[{0}]: {1}", errorCode, message), category);
            SetSession(errorCode, message);
        }

        public static void ErrorLog(string errorCode, Exception ex, string category)
        {
            FileLog(string.Format("ERROR[{0}]: {1}", errorCode, ex), category);
            // The trace gets the exception's full text, the session only its Message.
            SetSession(errorCode, ex.Message);
        }

        private static void SetSession(string errorCode, string message)
        {
            if (HttpContext.Current != null && HttpContext.Current.Session != null)
            {
                // For code E1 and message Timeout the value is E1;Timeout; each error overwrites
                // the last.
                HttpContext.Current.Session["ERROR_DETAILS"] = string.Format("{0};{1}", errorCode, message);
            }
        }
    }
}
