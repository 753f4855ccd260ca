using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Xml;

namespace BriviRa.Xsplit.AddinFramework
{
    public static class Utils
    {
        public static void WriteToDebugView(string message)
        {
            Trace.WriteLine(message);
        }

        public static void LogException(Exception ex, string message = null, string extra1 = null, string extra2 = null)
        {
            WriteToDebugView(string.Join(" ", message, extra1, extra2, ex).Trim());
        }

        /// <summary>
        /// The value of the named attribute of the node, or def when the node or the attribute is
        /// missing.
        /// </summary>
        public static string GetXmlValueDef(this XmlNode node, string name, string def)
        {
            return node?.Attributes?[name]?.Value ?? def;
        }

        public static void SetAttribute(XmlDocument doc, XmlNode node, string name, string value)
        {
            var attr = node.Attributes[name] ?? node.Attributes.Append(doc.CreateAttribute(name));
            attr.Value = value;
        }

        public static string SafeEscapeDataString(string value)
        {
            return string.IsNullOrEmpty(value) ? value : Uri.EscapeDataString(value);
        }

        public static string SafeUnescapeDataString(string value)
        {
            return string.IsNullOrEmpty(value) ? value : Uri.UnescapeDataString(value);
        }

        /// <summary>
        /// The engine takes a key-frame interval (GOP) setting for every encoder.
        /// </summary>
        public static bool IsGopSupported => true;

        /// <summary>
        /// Splits an encoder string "codecName&amp;key:value&amp;key:value…" into the codec name
        /// and its parameters, in their order. A key is everything before the last colon, so
        /// "ex:preset:P4" gives key "ex:preset". A first part that holds a colon is a parameter,
        /// and the codec name is then empty. When includeFilter is given, a parameter is kept
        /// only if it returns true for (codecName, key).
        /// </summary>
        public static Dictionary<string, string> ParseEncoderParams(string codecString, out string codecName, Func<string, string, bool> includeFilter = null)
        {
            var result = new Dictionary<string, string>();
            var parts = (codecString ?? "").Split('&');
            var first = parts[0].Contains(":") ? 0 : 1;
            codecName = first == 0 ? "" : parts[0];
            for (int i = first; i < parts.Length; i++)
            {
                if (parts[i].Length == 0)
                    continue;
                var colon = parts[i].LastIndexOf(':');
                var key = colon < 0 ? parts[i] : parts[i].Substring(0, colon);
                if (includeFilter == null || includeFilter(codecName, key))
                    result[key] = colon < 0 ? "" : parts[i].Substring(colon + 1);
            }
            return result;
        }

        /// <summary>
        /// The output's extra properties as a document with an "extra" root; bare fragments are
        /// wrapped, and empty or broken text gives an empty "extra".
        /// </summary>
        public static XmlDocument LoadExtraPropsXml(string extraPropsXml)
        {
            var doc = new XmlDocument { XmlResolver = null };
            try
            {
                doc.LoadXml(string.IsNullOrEmpty(extraPropsXml) ? "<extra/>" : extraPropsXml);
                if (doc.DocumentElement.Name != "extra")
                    doc.LoadXml("<extra>" + extraPropsXml + "</extra>");
            }
            catch (XmlException ex)
            {
                WriteToDebugView($"Failed reading extra properties: {ex}");
                doc.LoadXml("<extra/>");
            }
            return doc;
        }

        /// <summary>
        /// Lets the UI thread handle its messages while a caller waits; false means keep waiting.
        /// </summary>
        public static bool DoEvents()
        {
            System.Windows.Forms.Application.DoEvents();
            return false;
        }

        /// <summary>
        /// Opens the address in the system browser: the shell on Windows, xdg-open elsewhere.
        /// </summary>
        public static void OpenLinkInBrowser(string url)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                Process.Start(url);
            else
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
        }

        /// <summary>
        /// An absolute rtmp, rtmps or rtmpt address with a host.
        /// </summary>
        public static bool IsValidRtmpUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
                && (uri.Scheme == "rtmp" || uri.Scheme == "rtmps" || uri.Scheme == "rtmpt");
        }

        /// <summary>
        /// The help page for an error: the TLS page for a secure-channel or trust failure,
        /// else the general connection page.
        /// </summary>
        public static string GetBlogUrlForException(Exception e)
        {
            var web = e as System.Net.WebException ?? e?.InnerException as System.Net.WebException;
            var tls = web != null && (web.Status == System.Net.WebExceptionStatus.TrustFailure || web.Status == System.Net.WebExceptionStatus.SecureChannelFailure);
            return tls ? "https://link.example/help/tls-errors" : "https://link.example/help/connection-errors";
        }

        /// <summary>
        /// Centres f on its owner, or on the screen when it has none.
        /// </summary>
        public static void CenterToOwner(System.Windows.Forms.Form owner, System.Windows.Forms.Form f)
        {
            var area = owner != null ? owner.Bounds : System.Windows.Forms.Screen.FromControl(f).WorkingArea;
            f.Location = new System.Drawing.Point(area.X + (area.Width - f.Width) / 2, area.Y + (area.Height - f.Height) / 2);
        }

        public static T FromJson<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }

        public static string ToJson<T>(T value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }
    }
}
