using BriviRa.Xsplit.AddinFramework;
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using XSplit.ControlLibrary;

namespace Kick
{
    /// <summary>
    /// Signs in through the system browser: opens a local port listener, sends its port in the
    /// state parameter, and shows a modal waiting dialog until the callback arrives or the user
    /// cancels.
    /// </summary>
    internal class ExternalAuth : IDisposable
    {
        private ExternalAuthHandler _externalAuthHandler;
        private SkinForm _waitForm;
        private Auth _auth;
        private bool _authComplete;

        private const string serviceName = "kick";

        private ExternalAuthHandler ExternalAuthHandler
        {
            get
            {
                if (_externalAuthHandler == null)
                {
                    _externalAuthHandler = new ExternalAuthHandler();
                    _externalAuthHandler.OnAuthPostHandler = new ExternalAuthHandler.OnAuthPost(preExternalAuthHandler);
                }
                return _externalAuthHandler;
            }
        }

        /// <summary>
        /// Runs on the listener's thread when the browser calls back: the result is processed on
        /// the dialog's thread, which then closes the dialog.
        /// </summary>
        private void preExternalAuthHandler(string param, string content)
        {
            ExternalAuthHandler.StopPortListener();
            var form = _waitForm;
            if (form == null)
            {
                return;
            }
            form.BeginInvoke(new Action(() =>
            {
                _authComplete = _auth.ProcessAuthResult(content);
                form.DialogResult = DialogResult.OK;
            }));
        }

        /// <summary>
        /// True when the browser was opened; authComplete tells whether the sign-in succeeded.
        /// </summary>
        public bool DoAuthProc(Auth auth, Props props, IAddinHost host, string authUrl, out bool authComplete)
        {
            authComplete = _authComplete = false;
            _auth = auth;
            ExternalAuthHandler.StopPortListener(false);
            string port = ExternalAuthHandler.StartPortListener(serviceName, null, true);
            if (string.IsNullOrEmpty(port))
            {
                return false;
            }
            using (_waitForm = createWaitForm(props.Text))
            {
                // The handle must exist before the browser can call back.
                var handle = _waitForm.Handle;
                var state = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{{\"cbport\":{0}}}", port)));
                BriviRa.Xsplit.AddinFramework.Utils.OpenLinkInBrowser(authUrl + "&state=" + Uri.EscapeDataString(state));
                if (props.Visible)
                {
                    _waitForm.ShowDialog(props);
                }
                else
                {
                    _waitForm.ShowDialog();
                }
                authComplete = _authComplete;
            }
            _waitForm = null;
            ExternalAuthHandler.StopPortListener();
            return true;
        }

        private static SkinForm createWaitForm(string title)
        {
            var form = new SkinForm
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(360, 110)
            };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(270, 70) };
            form.Controls.Add(new Label { Text = "Sign in to Kick in your browser; this window closes when you are done.", Location = new Point(12, 12), Size = new Size(336, 50) });
            form.Controls.Add(cancel);
            form.CancelButton = cancel;
            return form;
        }

        public void Dispose()
        {
            if (_externalAuthHandler != null)
            {
                _externalAuthHandler.Close();
            }
        }
    }
}
