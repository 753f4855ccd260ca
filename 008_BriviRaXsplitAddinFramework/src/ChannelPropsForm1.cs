namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// The common output settings form that every plug-in form derives from.
    /// </summary>
    public class ChannelPropsForm1 : ChannelProps
    {
    }
}
