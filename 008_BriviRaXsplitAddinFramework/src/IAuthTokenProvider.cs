using System.Threading;
using System.Threading.Tasks;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// What a plug-in hands the host's account list so that the host can refresh the account's
    /// tokens (ChannelPropsForm1.CreateAuthTokenProvider).
    /// </summary>
    public interface IAuthTokenProvider
    {
        /// <summary>
        /// Trades a refresh token for new tokens; the result carries the tokens, their expiry and
        /// scopes. Throws InvalidOperationException when the service refuses the refresh token.
        /// </summary>
        Task<AuthAccountDetails> RefreshAsync(string refreshToken, CancellationToken ct);
    }
}
