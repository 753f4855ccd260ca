// Stand-in for the host's embedded-browser form (XSplit.ControlLibrary.CefForm). There is no
// renderer here: Navigate() raises OnLoadEnd at once; what the page would receive through
// ProcessJSCallback is appended as "name: value" to a read-only log on the form; a one-line box
// under it sends what a person types there, "name query", to ProcessJSCall(name, null, query) as
// the page would.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public class CefForm : Form
    {
        public static bool DevDebug { get; set; }

        protected string _url;

        readonly ListBox log;
        readonly TextBox input;

        public CefForm()
        {
            log = new ListBox { IntegralHeight = false, Dock = DockStyle.Fill };
            input = new TextBox { Dock = DockStyle.Bottom };
            input.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                var line = input.Text;
                input.Clear();
                SendJSCall(line);
            };
            Controls.Add(log);
            Controls.Add(input);
        }

        /// <summary>
        /// What the page has received so far, one "name: value" per line.
        /// </summary>
        public string JSLog => string.Join(Environment.NewLine, log.Items.Cast<string>());

        /// <summary>
        /// A line as typed in the box: "name query" goes to ProcessJSCall(name, null, query).
        /// </summary>
        public void SendJSCall(string line)
        {
            var space = line.IndexOf(' ');
            ProcessJSCall(space < 0 ? line : line.Substring(0, space), null, space < 0 ? "" : line.Substring(space + 1));
        }

        public virtual void SetInitSize(int clientWidth, int clientHeight)
        {
            ClientSize = new Size((int)Math.Round(clientWidth * Overlay.ScaleX), (int)Math.Round(clientHeight * Overlay.ScaleY));
        }

        /// <summary>
        /// The outer size when given, else the client size.
        /// </summary>
        public void SetInitSize(int? width, int? height, int ClientWidth, int ClientHeight)
        {
            SetInitSize(ClientWidth, ClientHeight);
            if (width.HasValue) Width = width.Value;
            if (height.HasValue) Height = height.Value;
        }

        protected virtual void SetZoomLevel(CefCOMLib.ICefBrowser cef) { }

        protected virtual void OnLoadEnd(Overlay o, string url) { }

        protected virtual void ProcessJSCall(string methodName, string callback, string param) { }

        public void Navigate()
        {
            SetZoomLevel(null);
            OnLoadEnd(new Overlay(), _url);
        }

        public void ProcessJSCallback(string name, string value, bool devDebug = false)
        {
            Action append = () => log.Items.Add(name + ": " + value);
            if (log.IsHandleCreated && log.InvokeRequired) log.BeginInvoke(append); else append();
        }

        /// <summary>
        /// The browser fills the form, so there is nothing else to resize.
        /// </summary>
        public void CefResize(int width, int height, bool repaint = false, bool center = false) { }

        public void MakeSimpleInstance(string page, string title)
        {
            log.Items.Add(page);
            log.Items.Add(title);
        }
    }
}
