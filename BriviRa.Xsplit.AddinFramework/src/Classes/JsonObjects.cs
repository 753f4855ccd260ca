namespace BriviRa.Xsplit.AddinFramework.Classes
{
    /// <summary>
    /// The sign-in page's answer, as the host hands it to a plug-in.
    /// </summary>
    public class OAuthResultXbcBeta
    {
        public string code;
        public string error;
    }

    /// <summary>
    /// A signed-in account as a plug-in hands it back to the host.
    /// </summary>
    public class XbcConfigTokenObject
    {
        public string token;
        public string username;
        public string storageId;
    }

    public class ErrorObj
    {
        public string error;
    }
}
