/*
 * Runs a sign-in through an external browser. DoAuthProc starts a local port listener, puts its
 * port in the auth URL's state parameter, opens that URL in the browser and blocks on a modal
 * waiting dialog. When the listener receives the callback, preExternalAuthHandler stops listening,
 * brings the main window to the front, passes the content to the oauth object and closes the
 * dialog. DoAuthProc then copies the result into its out parameter. The handler is created lazily
 * and closed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using XSplit.CommonUtils;
using XSplit.ControlLibrary;
using XSplit.ControlLibrary.Classes;

namespace DailyMotion
{
    internal class ExternalAuth : IDisposable
    {
        /// <summary>
        /// Taken from the first form passed to DoAuthProc and kept for later calls.
        /// </summary>
        IntPtr mainHandle = IntPtr.Zero;
        CefForm cefExternalAuth;
        ExternalAuthHandler externalAuthHandler;
        oAuthDailyMotion oauthInst;
        bool authComplete;

        /// <summary>
        /// Creates the handler on first use and wires its callback once, so repeated sign-ins reuse
        /// one handler.
        /// </summary>
        private ExternalAuthHandler ExternalAuthHandler
        {
            get
            {
                if (externalAuthHandler == null)
                {
                    this.externalAuthHandler = new ExternalAuthHandler();
                    this.externalAuthHandler.OnAuthPostHandler = new ExternalAuthHandler.OnAuthPost(preExternalAuthHandler);
                }

                return this.externalAuthHandler;
            }
        }

        void preExternalAuthHandler(string param, string content)
        {
            this.ExternalAuthHandler.StopPortListener(); 
            if (mainHandle != IntPtr.Zero)
            {
                var hwnd = mainHandle.ToInt64().ToString(NumberFormatInfo.InvariantInfo);
                // The handle is passed as an invariant decimal string because these script calls
                // take string arguments; restoring and then foregrounding the window takes focus
                // back from the browser.
                ScriptPluginDllHelper.Instance.CallXjsDllMethod("XSplit.Window.SetState", new List<string> { hwnd });
                ScriptPluginDllHelper.Instance.CallXjsDllMethod("XSplit.Window.SetForegroundWindow", new List<string> { hwnd });
            }
            authComplete = oauthInst.ProcessAuthResult(content);
            // Setting DialogResult closes the modal dialog, which makes ShowDialog in DoAuthProc
            // return.
            if (cefExternalAuth != null) cefExternalAuth.DialogResult = DialogResult.Cancel;
        }

        const string serviceName = "dailymotion";

        public bool DoAuthProc(oAuthDailyMotion oauthInst, Form authWindowForm, IAddinHost host, string authUrl, out bool authComplete)
        {
            authComplete = false;
            this.authComplete = false;
            this.oauthInst = oauthInst;
            if (mainHandle == IntPtr.Zero)
            {
                mainHandle = authWindowForm.Handle;
            }
            ExternalAuthHandler.StopPortListener(false);
            string port;
            if (!string.IsNullOrEmpty(port = ExternalAuthHandler.StartPortListener(serviceName, null, StaticClass.UseExternalBrowserForAuth2)))
            {
                // For port 5000 the state value is the Base64 of {"cbport":5000}, which tells the
                // callback which local port to reach.
                authUrl = XSplit.CommonUtils.Utils.AddQueryStrings(authUrl, true, true, string.Format("state={0}", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(string.Format("{{\"cbport\":{0}}}", port)))));
                BriviRa.Xsplit.AddinFramework.Utils.OpenLinkInBrowser(authUrl);
                cefExternalAuth = new CefForm();
                cefExternalAuth.FormBorderStyle = FormBorderStyle.FixedDialog;
                cefExternalAuth.Text = authWindowForm.Text;
                cefExternalAuth.SetInitSize(null, null, 694, 464);
                cefExternalAuth.StartPosition = FormStartPosition.CenterParent;
                cefExternalAuth.MakeSimpleInstance("externalBrowserLoginLoader.html", serviceName);
                cefExternalAuth.ShowDialog(authWindowForm);
                authComplete = this.authComplete;
                cefExternalAuth.Dispose();
                cefExternalAuth = null;
                ExternalAuthHandler.StopPortListener();//for failsafe, this already happens inside preExternalAuthHandler
                return true;
            }
            // An empty port means no listener started, so nothing is opened; true only means the
            // flow ran, and the out value tells whether sign-in completed.
            return false;
        }

        public void Dispose()
        {
            if (externalAuthHandler != null)
            {
                externalAuthHandler.Close();
            }
        }
    }
}
