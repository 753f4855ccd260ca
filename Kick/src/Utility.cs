using System;
using System.Security.Cryptography;
using System.Text;

namespace Kick
{
    internal static class Utility
    {
        /// <summary>
        /// A fresh PKCE code verifier: 64 random bytes as unpadded base64url (86 characters).
        /// </summary>
        internal static string GenerateCodeVerifier()
        {
            // 64 bytes give 88 base64 characters ending in "==", and 86 after trimming, inside
            // PKCE's 43 to 128.
            var bytes = new byte[64];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Base64Url(bytes);
        }

        /// <summary>
        /// The S256 code challenge of a verifier: base64url of its SHA-256.
        /// </summary>
        internal static string GetCodeChallenge(string codeVerifier)
        {
            using (var sha = SHA256.Create())
            {
                // The verifier is hashed as ASCII. That is exact for base64url characters.
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            // Standard base64 made URL-safe: padding dropped, "+" to "-", "/" to "_".
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static void WriteToDebugView(string message, string category = null)
        {
            // E.g. "[Kick] text", or "[Kick:exception] text" with a category.
            BriviRa.Xsplit.AddinFramework.Utils.WriteToDebugView(string.IsNullOrEmpty(category) ? "[Kick] " + message : string.Format("[Kick:{0}] {1}", category, message));
        }

        internal static void WriteException(Exception ex)
        {
            WriteToDebugView(ex.ToString(), "exception");
        }
    }
}
