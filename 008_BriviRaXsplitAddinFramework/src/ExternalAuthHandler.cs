using System;
using System.Collections.Generic;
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
    /// Listens on a free local port for the sign-in page's callback in the system browser, and
    /// hands what it brings (a posted body, or the query of a GET as a JSON object) to
    /// OnAuthPostHandler, on the thread that started the listener when that thread has a message
    /// loop.
    /// </summary>
    public class ExternalAuthHandler
    {
        public delegate void OnAuthPost(string param, string content);

        public OnAuthPost OnAuthPostHandler { get; set; }

        TcpListener listener;
        SynchronizationContext context;
        string responseHtml;

        /// <summary>
        /// Starts listening and returns the port, or null when no listener could be started.
        /// serviceName is the path the callback is expected on; responseHtml is what the browser
        /// is shown (a short note when null).
        /// </summary>
        public string StartPortListener(string serviceName, string responseHtml, bool useExternalBrowser)
        {
            if (!useExternalBrowser)
                return null;
            StopPortListener(false);
            this.responseHtml = responseHtml ?? "<html><body>Signed in to " + HttpUtility.HtmlEncode(serviceName) + ". You can close this page.</body></html>";
            context = SynchronizationContext.Current;
            try
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                listener = l;
                var thread = new Thread(() => Listen(l)) { IsBackground = true, Name = "auth callback " + serviceName };
                thread.Start();
                return ((IPEndPoint)l.LocalEndpoint).Port.ToString();
            }
            catch (SocketException e)
            {
                Utils.LogException(e, "Cannot start the sign-in callback listener");
                return null;
            }
        }

        void Listen(TcpListener l)
        {
            while (true)
            {
                TcpClient client;
                try { client = l.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (client)
                {
                    string param, content;
                    if (!ReadRequest(client.GetStream(), out param, out content))
                        continue;
                    var handler = OnAuthPostHandler;
                    if (handler == null)
                        continue;
                    if (context != null)
                        context.Post(_ => handler(param, content), null);
                    else
                        handler(param, content);
                }
            }
        }

        bool ReadRequest(NetworkStream stream, out string param, out string content)
        {
            param = content = null;
            var reader = new StreamReader(stream, Encoding.UTF8);
            var requestLine = reader.ReadLine();
            if (string.IsNullOrEmpty(requestLine))
                return false;
            var parts = requestLine.Split(' ');
            int length = 0;
            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(line.Substring(15).Trim(), out length);
            var target = parts.Length > 1 ? parts[1] : "/";
            var query = target.IndexOf('?');
            param = query < 0 ? target : target.Substring(0, query);
            if (param.EndsWith("/favicon.ico"))
            {
                Answer(stream, "404 Not Found", "");
                return false;
            }
            if (length > 0)
            {
                var body = new char[length];
                int read = 0, n;
                while (read < length && (n = reader.Read(body, read, length - read)) > 0)
                    read += n;
                content = new string(body, 0, read);
            }
            else
            {
                var pairs = HttpUtility.ParseQueryString(query < 0 ? "" : target.Substring(query + 1));
                content = new JavaScriptSerializer().Serialize(pairs.AllKeys.Where(k => k != null).ToDictionary(k => k, k => pairs[k]));
            }
            Answer(stream, "200 OK", responseHtml);
            return true;
        }

        static void Answer(NetworkStream stream, string status, string html)
        {
            var body = Encoding.UTF8.GetBytes(html);
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Stops listening; log writes a note of it to the debug output.
        /// </summary>
        public void StopPortListener(bool log = true)
        {
            var l = listener;
            listener = null;
            if (l == null)
                return;
            if (log)
                Utils.WriteToDebugView("Sign-in callback listener stopped on " + l.LocalEndpoint);
            l.Stop();
        }

        public void Close()
        {
            StopPortListener(false);
            OnAuthPostHandler = null;
        }
    }
}
