// Stand-in for the host's XSplit.ControlLibrary.Extensions: only the members that the plug-ins call.
using System;
using System.Windows.Forms;

namespace XSplit.ControlLibrary.Extensions
{
    public static class ControlExtensions
    {
        public static void InvokeIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
                control.Invoke(action);
            else
                action();
        }

        public static void BeginInvokeIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
                control.BeginInvoke(action);
            else
                action();
        }
    }
}
