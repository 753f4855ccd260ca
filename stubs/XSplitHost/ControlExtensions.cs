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

        /// <summary>
        /// As above; beginInvoke posts the action instead of waiting for it, and skipIfDisposed
        /// drops it when the control is already gone.
        /// </summary>
        public static void InvokeIfRequired(this Control control, Action action, bool beginInvoke, bool skipIfDisposed)
        {
            if (skipIfDisposed && (control.IsDisposed || control.Disposing))
                return;
            if (!control.InvokeRequired)
                action();
            else if (beginInvoke)
                control.BeginInvoke(action);
            else
                control.Invoke(action);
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
