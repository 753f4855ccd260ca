namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// The host application as the plug-ins see it; the host hands it in.
    /// </summary>
    public interface IAddinHost
    {
        string GetProperty(string name);
        object CallFunction2(string function, params object[] args);
        bool HasLicense();
        void ShowGrowlNotification(string message, string title, string type);
        bool IsStreaming(string channelName);
    }
}
