// Stand-in for Limelight's RTMP ingest sign-in (the llnw challenge), which the example host's
// "startbwtest" asks: it answers a connect to an address with the RTMP command reply XML that the
// host hands to the plug-in. The user and password it accepts come from the settings LLNW_USER and
// LLNW_PASSWORD.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

public static class LlnwIngest
{
    static readonly Dictionary<string, string> nonces = new Dictionary<string, string>();

    static string User => Environment.GetEnvironmentVariable("LLNW_USER") ?? "llnwuser";
    static string Password => Environment.GetEnvironmentVariable("LLNW_PASSWORD") ?? "llnwpass";

    public static string Connect(string rtmpUrl)
    {
        var uri = new Uri(rtmpUrl);
        var query = HttpUtility.ParseQueryString(uri.Query);
        if (query["authmod"] != "llnw")
            return Reply("NetConnection.Connect.Rejected", "[ AccessManager.Reject ] : [ code=403 need auth; authmod=llnw ] : ");
        var user = query["user"];
        if (query["nonce"] == null)
        {
            var nonce = Guid.NewGuid().ToString("N");
            lock (nonces) nonces[nonce] = user;
            return Reply("NetConnection.Connect.Rejected", $"[ AccessManager.Reject ] : [ authmod=llnw ] : ?reason=needauth&user={user}&nonce={nonce}");
        }
        string issuedTo;
        lock (nonces) nonces.TryGetValue(query["nonce"], out issuedTo);
        var expected = Md5(Md5($"{User}:live:{Password}") + $":{query["nonce"]}:{query["nc"]}:{query["cnonce"]}:auth:" + Md5("publish:" + uri.AbsolutePath));
        if (issuedTo == User && user == User && query["response"] == expected)
            return Reply("NetConnection.Connect.Success", "Connection succeeded.");
        return Reply("NetConnection.Connect.Rejected", "[ AccessManager.Reject ] : [ authmod=llnw ] : ?reason=authfailed");
    }

    static string Md5(string s)
    {
        using (var md5 = MD5.Create())
            return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
    }

    // An AMF "_error"/"_result" command: name, transaction id, null, then the info object.
    static string Reply(string code, string description)
    {
        return new XElement("rtmpcmd",
            new XElement("value", new XAttribute("type", "2"), new XAttribute("name", ""), new XAttribute("value", code.EndsWith("Success") ? "_result" : "_error")),
            new XElement("value", new XAttribute("type", "0"), new XAttribute("name", ""), new XAttribute("value", "1")),
            new XElement("value", new XAttribute("type", "5"), new XAttribute("name", ""), new XAttribute("value", "")),
            new XElement("value", new XAttribute("type", "3"), new XAttribute("name", ""), new XAttribute("value", ""),
                new XElement("value", new XAttribute("type", "2"), new XAttribute("name", "level"), new XAttribute("value", code.EndsWith("Success") ? "status" : "error")),
                new XElement("value", new XAttribute("type", "2"), new XAttribute("name", "code"), new XAttribute("value", code)),
                new XElement("value", new XAttribute("type", "2"), new XAttribute("name", "description"), new XAttribute("value", description)))).ToString();
    }
}
