namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// What a plug-in hands the host's account list so that the host can refresh the account's
    /// tokens (ChannelPropsForm1.CreateAuthTokenProvider).
    /// </summary>
    public interface IAuthTokenProvider
    {
    }
}
