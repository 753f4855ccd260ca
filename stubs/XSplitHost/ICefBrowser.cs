// Stand-in for the host's COM browser interface (CefCOMLib.ICefBrowser); there is no browser here.
namespace CefCOMLib
{
    public interface ICefBrowser
    {
    }
}
