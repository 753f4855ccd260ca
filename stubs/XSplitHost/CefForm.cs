// Stand-in for the host's embedded browser (XSplit.ControlLibrary.CefForm, CefControl, Overlay),
// which is a renderer and can't be had here. A plain form: Navigate() raises OnLoadEnd;
// ProcessJSCallback(name, value) appends "name: value" to a read-only log (what the page would
// receive); the one-line box under it sends what a person types there, "name query", to
// ProcessJSCall(name, null, query) as the page would. MakeSimpleInstance shows the page's name
// and the title as text.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CefCOMLib;

namespace XSplit.ControlLibrary
{
    public class CefForm : Form
    {
        public static bool DevDebug { get; set; }

        protected string _url;
        readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        readonly TextBox input = new TextBox { Dock = DockStyle.Bottom };

        public CefForm()
        {
            Controls.Add(log);
            Controls.Add(input);
            input.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                var line = input.Text;
                input.Clear();
                SendFromPage(line);
            };
        }

        /// <summary>
        /// What the page has received so far, one "name: value" a line.
        /// </summary>
        public string PageLog => log.Text;

        /// <summary>
        /// What a person types in the box: "name query" goes to ProcessJSCall as the page's call.
        /// </summary>
        public void SendFromPage(string line)
        {
            var space = line.IndexOf(' ');
            ProcessJSCall(space < 0 ? line : line.Substring(0, space), null, space < 0 ? "" : line.Substring(space + 1));
        }

        public virtual void SetInitSize(int clientWidth, int clientHeight)
        {
            SetInitSize(null, null, clientWidth, clientHeight);
        }

        public void SetInitSize(int? left, int? top, int ClientWidth, int ClientHeight)
        {
            ClientSize = new Size((int)Math.Round(ClientWidth * Overlay.ScaleX), (int)Math.Round(ClientHeight * Overlay.ScaleY));
            if (left.HasValue && top.HasValue)
                Location = new Point(left.Value, top.Value);
        }

        protected virtual void SetZoomLevel(ICefBrowser cef) { }

        protected virtual void OnLoadEnd(Overlay o, string url)
        {
            AppendLog("loaded: " + url);
        }

        protected virtual void ProcessJSCall(string methodName, string callback, string param)
        {
            AppendLog("page: " + methodName + " " + param);
        }

        public void ProcessJSCallback(string name, string value, bool devDebug = false)
        {
            AppendLog(name + ": " + value);
        }

        void AppendLog(string line)
        {
            if (log.InvokeRequired)
                log.BeginInvoke(new Action(() => AppendLog(line)));
            else
                log.AppendText(line + Environment.NewLine);
        }

        public void Navigate()
        {
            SetZoomLevel(null);
            OnLoadEnd(new Overlay(), _url);
        }

        public void CefResize(int width, int height, bool repaint = false, bool center = false)
        {
            Size = new Size(width, height);
        }

        /// <summary>
        /// A local page with a title, shown as its name and the title.
        /// </summary>
        public void MakeSimpleInstance(string page, string title)
        {
            _url = page;
            AppendLog(page + " - " + title);
        }
    }

    public class Overlay
    {
        public static double ScaleX { get; set; } = 1;
        public static double ScaleY { get; set; } = 1;
    }

    public static class CefControl
    {
        /// <summary>
        /// Writes the assembly's embedded page (the resource whose name ends with fileName) to a
        /// temporary file and returns its path; null when there is no such page.
        /// </summary>
        public static string GetResourceFileContent(Assembly assembly, string fileName, bool asUrl)
        {
            foreach (var name in assembly.GetManifestResourceNames())
            {
                if (!name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)) continue;
                var path = Path.Combine(Path.GetTempPath(), assembly.GetName().Name + "-" + fileName);
                using (var resource = assembly.GetManifestResourceStream(name))
                using (var file = File.Create(path))
                    resource.CopyTo(file);
                return asUrl ? new Uri(path).AbsoluteUri : path;
            }
            return null;
        }
    }
}

namespace CefCOMLib
{
    /// <summary>
    /// Stand-in for the embedded browser's COM interface; the stand-in browser has none.
    /// </summary>
    public interface ICefBrowser
    {
    }
}
