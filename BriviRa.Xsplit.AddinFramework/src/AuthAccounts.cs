using System;
using System.Threading;
using System.Threading.Tasks;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// A host that keeps the signed-in service accounts centrally, so that every output of a
    /// service shares one stored account and its tokens.
    /// </summary>
    public interface IAuthAccountHost
    {
        /// <summary>
        /// Lets the user pick one of the stored accounts of the service; authorizeNew signs in a
        /// new one (its argument is the picker window) and returns its user id. Returns the chosen
        /// user id, or null when the user cancelled.
        /// </summary>
        string ShowAuthAccountPicker(string service, string selectedUserId, Func<object, string> authorizeNew);

        /// <summary>
        /// Stores (adds or replaces) an account; false when the host could not keep it.
        /// </summary>
        bool StoreAuthAccountDetails(string service, string userId, string username, string displayName,
            string accessToken, string refreshToken, string avatarUrl, bool needsReauth,
            DateTime issuedUtc, DateTime expiresUtc, string scopes);
    }

    /// <summary>
    /// A host whose stored accounts the plug-ins read back, to use and refresh their tokens.
    /// </summary>
    public interface IAuthAccountRefreshHost
    {
        /// <summary>
        /// The stored account, or null when the host keeps none with that id.
        /// </summary>
        AuthAccountDetails GetAuthAccountDetails(string service, string userId);
    }

    /// <summary>
    /// One stored account of a service.
    /// </summary>
    public class AuthAccountDetails
    {
        public string Service { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string AvatarUrl { get; set; }
        public bool NeedsReauth { get; set; }
        public DateTime IssuedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public string Scopes { get; set; }
    }
}
