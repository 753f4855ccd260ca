// Stand-in for the host's XSplit.ControlLibrary.Classes.ScriptPluginDllHelper, which calls the
// host's script methods. The host's windows are the open WinForms forms here.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace XSplit.ControlLibrary.Classes
{
    public class ScriptPluginDllHelper
    {
        public static ScriptPluginDllHelper Instance { get; } = new ScriptPluginDllHelper();

        /// <summary>
        /// "XSplit.Window.SetState" restores the window whose handle is the first argument;
        /// "XSplit.Window.SetForegroundWindow" brings it to the front. Other methods answer null.
        /// </summary>
        public string CallXjsDllMethod(string method, List<string> args)
        {
            var form = Control.FromHandle(new IntPtr(long.Parse(args[0])))?.FindForm();
            if (form == null) return null;
            Action act = () =>
            {
                if (method == "XSplit.Window.SetState" && form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                else if (method == "XSplit.Window.SetForegroundWindow") form.Activate();
            };
            if (form.InvokeRequired) form.BeginInvoke(act); else act();
            return "";
        }
    }
}
