// Stand-in for the host's XSplit.ControlLibrary.Utils: only the members that the plug-ins call.
using System;
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public static class Utils
    {
        /// <summary>
        /// Lets the UI thread handle its messages while a caller waits; false means keep waiting.
        /// </summary>
        public static bool DoEvents()
        {
            Application.DoEvents();
            return false;
        }

        public static int MakeDWord(int low, int high)
        {
            return (high << 16) | (low & 0xFFFF);
        }

        public static void LogException(Exception e, string message)
        {
            System.Diagnostics.Trace.WriteLine(message + " " + e);
        }
    }
}
