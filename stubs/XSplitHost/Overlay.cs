// Stand-in for the host's browser overlay (XSplit.ControlLibrary.Overlay): the display scale the
// pages are sized by; 1 here.
namespace XSplit.ControlLibrary
{
    public class Overlay
    {
        public static double ScaleX { get; set; } = 1;
        public static double ScaleY { get; set; } = 1;
    }
}
