// Stand-in for the host's XSplit.ControlLibrary.Win32 (window helpers): answers from the WinForms
// window that owns the handle.
using System;
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public static class Win32
    {
        public static bool IsWindowTopMost(IntPtr hWnd) => Control.FromHandle(hWnd) is Form form && form.TopMost;
    }
}
