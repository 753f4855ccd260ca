// Stand-in for the host's XSplit.ControlLibrary.WinApi (user32 calls): there is no user32 here, so
// the message is carried out on the WinForms window that owns the handle.
using System;
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public static class WinApi
    {
        public const uint WM_ACTIVATE = 0x06;

        public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // WM_ACTIVATE with WA_ACTIVE (low word 1) brings the window forward.
            if (msg == WM_ACTIVATE && ((long)wParam & 0xFFFF) != 0 && Control.FromHandle(hWnd) is Form form)
                form.Activate();
            return IntPtr.Zero;
        }
    }
}
