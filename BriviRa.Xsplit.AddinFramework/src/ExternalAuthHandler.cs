using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// Takes a sign-in page's callback from the browser: a listener on a free local port hands
    /// each request to OnAuthPostHandler as (path and query, content). The content is the posted
    /// body, or for a plain GET the query's values as a JSON object, e.g. {"code":"…"}. The
    /// handler runs on the thread that started the listener when that thread has a message loop
    /// (its synchronization context), else on the listener's thread.
    /// </summary>
    public class ExternalAuthHandler
    {
        public delegate void OnAuthPost(string param, string content);

        public OnAuthPost OnAuthPostHandler { get; set; }

        HttpListener listener;
        System.Windows.Forms.Control callbackControl;

        public ExternalAuthHandler()
        {
        }

        /// <summary>
        /// Starts listening and returns the port, or null when no listener could be started.
        /// </summary>
        public string StartPortListener(string serviceName, object unused, bool useExternalBrowser)
        {
            StopPortListener();
            callbackControl = null;
            if (SynchronizationContext.Current is System.Windows.Forms.WindowsFormsSynchronizationContext)
            {
                callbackControl = new System.Windows.Forms.Control();
                _ = callbackControl.Handle;
            }
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
                listener.Start();
            }
            catch (Exception ex)
            {
                Utils.LogException(ex, "Auth listener for " + serviceName + " failed");
                listener = null;
                return null;
            }
            listener.BeginGetContext(onRequest, listener);
            return port.ToString();
        }

        void onRequest(IAsyncResult ar)
        {
            var l = (HttpListener)ar.AsyncState;
            HttpListenerContext context;
            try
            {
                context = l.EndGetContext(ar);
            }
            catch (Exception)
            {
                return; // stopped
            }
            string content;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                content = reader.ReadToEnd();
            }
            if (string.IsNullOrEmpty(content))
            {
                var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
                content = new JavaScriptSerializer().Serialize(query.AllKeys.Where(k => k != null).ToDictionary(k => k, k => query[k]));
            }
            var page = Encoding.UTF8.GetBytes("<html><body>Signed in. You can close this window.</body></html>");
            context.Response.ContentType = "text/html";
            context.Response.OutputStream.Write(page, 0, page.Length);
            context.Response.Close();
            if (l.IsListening)
            {
                l.BeginGetContext(onRequest, l);
            }
            var handler = OnAuthPostHandler;
            if (handler != null)
            {
                var param = context.Request.Url.PathAndQuery;
                if (callbackControl != null)
                    callbackControl.BeginInvoke(new Action(() => handler(param, content)));
                else
                    handler(param, content);
            }
        }

        public void StopPortListener(bool wait = false)
        {
            var l = listener;
            listener = null;
            if (l != null)
            {
                try
                {
                    l.Close();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public void Close()
        {
            StopPortListener();
            OnAuthPostHandler = null;
        }
    }
}
