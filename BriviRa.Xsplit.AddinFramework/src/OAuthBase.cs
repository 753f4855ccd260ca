using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// What the plug-ins' sign-in code shares: the certificate-error hooks that a plug-in
    /// subscribes to, and the hash that signs a request to the service's API.
    /// </summary>
    public static class OAuthBase
    {
        /// <summary>
        /// Asked when a request meets a certificate error: true lets it go on; usesFailoverAuth
        /// tells the caller to sign in another way.
        /// </summary>
        public delegate bool VerifyCertError(string url, HttpWebRequest request, out bool usesFailoverAuth);

        public delegate void ShowCertError(string message, string title, string icon);

        public static event VerifyCertError VerifyCertErrorHandler2;

        public static event ShowCertError ShowCertErrorHandler2;

        /// <summary>
        /// The hex SHA-256 of "service:json".
        /// </summary>
        public static string GenerateServiceAPIHash(string service, string json)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(service + ":" + json))).Replace("-", "").ToLowerInvariant();
        }
    }
}
