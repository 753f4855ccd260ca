/*
 * Error and choice types for X livestream requests. LiveApiException carries the HTTP status and
 * classifies it as rejected or transient. ApiDiagnostics.Describe builds diagnostic text from a
 * response body while masking secrets, URLs and long tokens. SourceChoice and RegionChoice are
 * display items for source and region pickers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BriviRa.Xsplit.AddinFramework;

namespace XLive
{
    internal sealed class LiveApiException : InvalidOperationException
    {
        /// <summary>
        /// True for 400, 401, 403, 404, 412, 422 and 429; 429 also counts as transient in
        /// IsTransient.
        /// </summary>
        internal readonly bool DefinitelyRejected;
        internal readonly int StatusCode;
        internal bool IsTransient { get { return StatusCode == 408 || StatusCode == 429 || StatusCode >= 500; } }

        internal LiveApiException(int status, string diagnostic = null)
            : base("X livestream request failed (HTTP " + status + "). " + (diagnostic ?? "Check app access and account eligibility."))
        {
            StatusCode = status;
            DefinitelyRejected = status == 400 || status == 401 || status == 403 || status == 404 || status == 412 || status == 422 || status == 429;
        }
    }

    internal static class ApiDiagnostics
    {
        /// <summary>
        /// Produces the method, a path with IDs masked, and key=value facts from the JSON error
        /// body. For example, GET broadcasts/abc/publish?x=1 becomes GET
        /// broadcasts/{broadcast}/publish. Text that is not a JSON object yields no facts and the
        /// fallback sentence.
        /// </summary>
        internal static string Describe(string method, string resource, string response, params string[] secrets)
        {
            string target = resource.Split(new[] { '?' })[0];
            target = Regex.Replace(target, "(?<=broadcasts/)[^/]+", "{broadcast}");
            target = Regex.Replace(target, "(?<=sources/)[^/]+", "{source}");
            var facts = new List<string>();
            string diagnostic;
            try
            {
                JObject payload = JObject.Parse(response);
                var objects = new List<JObject> { payload };
                var errors = payload["errors"] as JArray;
                if (errors != null)
                    foreach (JToken error in errors)
                    {
                        // The payload itself is the first entry, so this keeps at most five error
                        // objects.
                        if (objects.Count >= 6) break;
                        if (error is JObject) objects.Add((JObject)error);
                    }
                // Only scalar values are reported; nested objects or arrays under these keys are
                // skipped.
                foreach (JObject error in objects)
                    foreach (string key in new[] { "title", "detail", "message", "code", "parameter" })
                        if (error[key] is JValue) facts.Add(key + "=" + (string)error[key]);
            }
            catch (JsonException) { }
            diagnostic = string.Join("; ", facts);
            // Exact secrets are removed before the pattern rules, so short values that the
            // 24-character rule would miss are still masked.
            foreach (string secret in secrets) if (!string.IsNullOrEmpty(secret)) diagnostic = diagnostic.Replace(secret, "[redacted]");
            diagnostic = Regex.Replace(diagnostic, "(?i)(https?|rtmps?)://\\S+", "[url redacted]");
            // Keeps the label and masks what follows it, so token=abc123 becomes token=[redacted].
            diagnostic = Regex.Replace(diagnostic, "(?i)(bearer\\s+|(?:token|secret|stream_key|source_id)\\s*[=:]\\s*)[^\\s,;]+", "$1[redacted]");
            diagnostic = Regex.Replace(diagnostic, "[A-Za-z0-9_/%+=.-]{24,}", "[value redacted]");
            diagnostic = Regex.Replace(diagnostic, "\\s+", " ");
            // Whitespace is collapsed before truncation, so the 1500-character cap applies to the
            // compacted text.
            if (diagnostic.Length > 1500) diagnostic = diagnostic.Substring(0, 1500);
            return method + " " + target + ": " + (diagnostic.Length == 0 ? "No structured error details returned." : diagnostic);
        }

        internal static void Write(int status, string diagnostic)
        {
            // Logging failures are swallowed, so writing a diagnostic never throws into the
            // caller.
            try { Utils.WriteToDebugView("[XLive] HTTP " + status + " " + diagnostic); } catch (Exception) { }
        }
    }

    internal sealed class SourceChoice
    {
        internal string Id { get; private set; }
        internal string Name { get; private set; }
        /// <summary>
        /// Null when the source's activity is unknown; only true adds the receiving-video suffix.
        /// </summary>
        internal bool? Active { get; private set; }
        internal SourceChoice(string id, string name, bool? active)
        {
            Id = id;
            Name = string.IsNullOrWhiteSpace(name) ? "Unnamed source" : name.Trim();
            Active = active;
        }
        internal string DisplayName { get { return Active == true ? Name + " (receiving video)" : Name; } }
        public override string ToString() { return DisplayName; }
    }

    internal sealed class RegionChoice
    {
        internal string Id { get; private set; }
        internal string Name { get; private set; }
        internal RegionChoice(string id, string name)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Region ID is required.", "id");
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Region name is required.", "name");
            Id = id.Trim(); Name = name.Trim();
        }
        public override string ToString() { return Name; }
        /// <summary>
        /// Fixed list of ingest regions, wrapped read-only so callers cannot replace entries.
        /// </summary>
        internal static readonly IReadOnlyList<RegionChoice> Choices = Array.AsReadOnly(new[] {
            new RegionChoice("ap-south-1", "Asia Pacific (Mumbai)"),
            new RegionChoice("ap-northeast-2", "Asia Pacific (Seoul)"),
            new RegionChoice("ap-southeast-1", "Asia Pacific (Singapore)"),
            new RegionChoice("ap-southeast-2", "Asia Pacific (Sydney)"),
            new RegionChoice("ap-northeast-1", "Asia Pacific (Tokyo)"),
            new RegionChoice("eu-central-1", "Europe (Frankfurt)"),
            new RegionChoice("eu-west-1", "Europe (Ireland)"),
            new RegionChoice("eu-west-3", "Europe (Paris)"),
            new RegionChoice("sa-east-1", "South America (São Paulo)"),
            new RegionChoice("us-east-1", "US East (N. Virginia)"),
            new RegionChoice("us-west-1", "US West (N. California)"),
            new RegionChoice("us-west-2", "US West (Oregon)")
        });
    }

}
