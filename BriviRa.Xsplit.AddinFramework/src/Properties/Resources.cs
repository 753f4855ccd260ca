/*
 * Loads the framework's bitmaps by name from the assembly's embedded resource table, through one
 * resource manager that is created lazily and then shared by every image property.
 */
namespace BriviRa.Xsplit.AddinFramework.Properties
{
    /// <summary>
    /// The framework's images (blank placeholders), from Properties/Resources.resx.
    /// </summary>
    public class Resources
    {
        static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            // The manager is created on first access and reused after that; its base name must
            // match the full name of the embedded resource table.
            get { return resourceMan ?? (resourceMan = new global::System.Resources.ResourceManager("BriviRa.Xsplit.AddinFramework.Properties.Resources", typeof(Resources).Assembly)); }
        }

        public static global::System.Drawing.Bitmap button_bg
        {
            // Each read asks the manager again, and the cast fails if the stored entry is not a
            // bitmap.
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("button_bg"); }
        }

        public static global::System.Drawing.Bitmap download
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("download"); }
        }
    }
}
