// Stand-in for the host's XSplit.ControlLibrary.Win32: only the members that the plug-ins call.
using System;
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public static class Win32
    {
        /// <summary>
        /// Whether the window is a top-most form of this program.
        /// </summary>
        public static bool IsWindowTopMost(IntPtr hWnd)
        {
            var form = Control.FromHandle(hWnd) as Form;
            return form != null && form.TopMost;
        }
    }
}
