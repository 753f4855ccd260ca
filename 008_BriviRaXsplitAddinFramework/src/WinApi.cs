using System;
using System.Runtime.InteropServices;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// Window messages that the plug-ins send to the host's windows. Off Windows the message goes
    /// to the window through WinForms' own message queue.
    /// </summary>
    public static class WinApi
    {
        public const uint WM_ACTIVATE = 0x0006;
        public const uint WA_ACTIVE = 1;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        static extern IntPtr SendMessageWin32(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return SendMessageWin32(hWnd, msg, wParam, lParam);
            var control = System.Windows.Forms.Control.FromHandle(hWnd);
            if (control != null && msg == WM_ACTIVATE)
                control.FindForm()?.Activate();
            return IntPtr.Zero;
        }
    }
}
