// Stand-in for the host's XSplit.CommonUtils library: only the members that the plug-ins call.
using System;
using System.IO;
using System.Linq;

namespace XSplit.CommonUtils
{
    public static class Utils
    {
        public static string ReplaceInvalidPathFileCharacters(string name, string replacement)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' });
            foreach (var c in invalid.Distinct())
                name = name.Replace(c.ToString(), replacement);
            return name;
        }

        /// <summary>
        /// Appends "name=value" pairs to the address's query; escape escapes each value; replace
        /// drops a pair of the same name already there.
        /// </summary>
        public static string AddQueryStrings(string url, bool escape, bool replace, params string[] pairs)
        {
            var builder = new UriBuilder(url);
            var query = builder.Query.TrimStart('?');
            foreach (var pair in pairs)
            {
                var eq = pair.IndexOf('=');
                var name = eq < 0 ? pair : pair.Substring(0, eq);
                var value = eq < 0 ? "" : pair.Substring(eq + 1);
                if (replace)
                    query = string.Join("&", query.Split('&').Where(p => p.Length > 0 && p != name && !p.StartsWith(name + "=")));
                query += (query.Length > 0 ? "&" : "") + name + "=" + (escape ? Uri.EscapeDataString(value) : value);
            }
            builder.Query = query;
            return builder.Uri.AbsoluteUri;
        }
    }
}
