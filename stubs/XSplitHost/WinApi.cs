// Stand-in for the host's XSplit.ControlLibrary.WinApi: only the members that the plug-ins call.
// There is no Windows message queue here: WM_ACTIVATE activates the form that owns the handle.
using System;
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public static class WinApi
    {
        public const uint WM_ACTIVATE = 6;
        public const uint WA_ACTIVE = 1;

        public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            var form = Control.FromHandle(hWnd) as Form;
            if (msg == WM_ACTIVATE && form != null && form.Visible)
                form.Activate();
            return IntPtr.Zero;
        }
    }
}
