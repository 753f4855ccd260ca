namespace Vimeo
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using BriviRa.Xsplit.AddinFramework;
    using XSplit.ControlLibrary;
    using XSplit.ControlLibrary.Extensions;
    using Utils = BriviRa.Xsplit.AddinFramework.Utils;

    /// <summary>
    /// Signs in through the system browser: opens a local port listener, sends the browser to the
    /// sign-in page with that port as the redirect address, and shows a waiting dialog until the
    /// callback arrives. The callback's result goes to Auth.ProcessAuthResult.
    /// </summary>
    internal class ExternalAuth : IDisposable
    {
        private const string serviceName = "vimeo";

        private ExternalAuthHandler externalAuthHandler;
        private SkinForm waitForm;
        private Auth auth;
        private bool authComplete;

        private ExternalAuthHandler ExternalAuthHandler
        {
            get
            {
                if (this.externalAuthHandler == null)
                {
                    this.externalAuthHandler = new ExternalAuthHandler();
                    this.externalAuthHandler.OnAuthPostHandler = new ExternalAuthHandler.OnAuthPost(this.preExternalAuthHandler);
                }
                return this.externalAuthHandler;
            }
        }

        /// <summary>
        /// Runs on the listener's thread when the browser calls back: the result is processed on
        /// the waiting dialog's thread, which then closes.
        /// </summary>
        private void preExternalAuthHandler(string param, string content)
        {
            this.ExternalAuthHandler.StopPortListener();
            var form = this.waitForm;
            if (form == null)
                return;
            form.InvokeIfRequired(new Action(() =>
            {
                this.authComplete = this.auth.ProcessAuthResult(content);
                form.DialogResult = this.authComplete ? DialogResult.OK : DialogResult.Cancel;
            }), false, true);
        }

        /// <summary>
        /// Returns true when the flow ran (the browser was sent to the sign-in page); authComplete
        /// tells whether a token was obtained.
        /// </summary>
        public bool DoAuthProc(Auth auth, Props parent, out bool authComplete)
        {
            authComplete = false;
            this.auth = auth;
            this.authComplete = false;
            this.ExternalAuthHandler.StopPortListener(false);
            string port = this.ExternalAuthHandler.StartPortListener(serviceName, null, true);
            if (string.IsNullOrEmpty(port))
                return false;

            Api.RedirectUri = $"http://127.0.0.1:{port}/";
            var authUrl = Api.GetAuthUrl(Api.RedirectUri, Guid.NewGuid().ToString("N"));
            using (this.waitForm = new SkinForm())
            {
                this.waitForm.Text = parent.Text;
                this.waitForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.waitForm.StartPosition = FormStartPosition.CenterParent;
                this.waitForm.ClientSize = new Size(360, 100);
                this.waitForm.MinimizeBox = this.waitForm.MaximizeBox = false;
                this.waitForm.Controls.Add(new Label() { Text = parent.GetLocalizedText("msgSignInInBrowser", "Sign in in your browser to continue."), AutoSize = false, Bounds = new Rectangle(12, 12, 336, 40) });
                var cancel = new Button() { Text = parent.GetLocalizedText("btnCancel", "Cancel"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(273, 64, 75, 24) };
                this.waitForm.Controls.Add(cancel);
                this.waitForm.CancelButton = cancel;
                // The browser opens once the dialog shows, so a quick callback finds it there.
                this.waitForm.Shown += (s, e) => Utils.OpenLinkInBrowser(authUrl);
                this.waitForm.ShowDialog(parent.Visible ? parent : null);
            }
            this.waitForm = null;
            this.ExternalAuthHandler.StopPortListener();
            authComplete = this.authComplete;
            return true;
        }

        public void Dispose()
        {
            this.externalAuthHandler?.Close();
        }
    }
}
