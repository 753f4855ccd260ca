using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// Receives the browser's sign-in callback on a local port: the sign-in page sends the
    /// browser to http://127.0.0.1:&lt;port&gt;/… (or posts there), and the handler passes the
    /// request to OnAuthPostHandler as (path and query, content). The content is the posted body,
    /// or for a plain redirect the query's code and error as JSON {"code":…,"error":…}.
    /// </summary>
    public class ExternalAuthHandler
    {
        public delegate void OnAuthPost(string param, string content);

        public OnAuthPost OnAuthPostHandler { get; set; }

        TcpListener listener;

        public ExternalAuthHandler()
        {
        }

        /// <summary>
        /// Starts listening on a free local port and returns the port, or null when none could be
        /// opened.
        /// </summary>
        public string StartPortListener(string serviceName, object unused, bool useExternalBrowser)
        {
            StopPortListener();
            try
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                listener = l;
                new Thread(() => listen(l, serviceName)) { IsBackground = true, Name = "ExternalAuthHandler " + serviceName }.Start();
                return ((IPEndPoint)l.LocalEndpoint).Port.ToString();
            }
            catch (SocketException ex)
            {
                Utils.LogException(ex, "ExternalAuthHandler: cannot open a local port.");
                return null;
            }
        }

        public void StopPortListener(bool wait = false)
        {
            var l = listener;
            listener = null;
            l?.Stop();
        }

        public void Close()
        {
            StopPortListener();
            OnAuthPostHandler = null;
        }

        void listen(TcpListener l, string serviceName)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    string param, content;
                    try
                    {
                        readRequest(client.GetStream(), out param, out content);
                        var page = Encoding.UTF8.GetBytes("<html><body>Sign-in complete. You can close this window.</body></html>");
                        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {page.Length}\r\nConnection: close\r\n\r\n");
                        client.GetStream().Write(head, 0, head.Length);
                        client.GetStream().Write(page, 0, page.Length);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogException(ex, "ExternalAuthHandler: bad request.");
                        continue;
                    }
                    // A request without a result (a browser's favicon fetch, say) is answered
                    // but not handed on.
                    if (content == null)
                        continue;
                    OnAuthPostHandler?.Invoke(param, content);
                }
            }
        }

        static void readRequest(Stream stream, out string param, out string content)
        {
            var headers = new List<string>();
            string line;
            while (!string.IsNullOrEmpty(line = readLine(stream)))
                headers.Add(line);
            var requestLine = headers[0].Split(' ');
            param = requestLine.Length > 1 ? requestLine[1] : "/";
            int length = 0;
            foreach (var h in headers)
                if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(h.Substring(15).Trim(), out length);
            if (length > 0)
            {
                var body = new byte[length];
                for (int read = 0, n; read < length && (n = stream.Read(body, read, length - read)) > 0; read += n) { }
                content = Encoding.UTF8.GetString(body);
                return;
            }
            var q = param.IndexOf('?');
            var query = HttpUtility.ParseQueryString(q < 0 ? "" : param.Substring(q + 1));
            content = query["code"] == null && query["error"] == null ? null
                : Utils.ToJson(new Dictionary<string, string> { ["code"] = query["code"], ["error"] = query["error_description"] ?? query["error"] });
        }

        static string readLine(Stream stream)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                if (b != '\r')
                    sb.Append((char)b);
            return sb.ToString();
        }
    }
}
