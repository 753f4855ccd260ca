// Stand-in for the host's embedded-browser control (XSplit.ControlLibrary.CefControl): only the
// members that the plug-ins call.
using System.IO;
using System.Linq;
using System.Reflection;

namespace XSplit.ControlLibrary
{
    public class CefControl
    {
        /// <summary>
        /// Writes the assembly's embedded page (the manifest resource whose name ends with name)
        /// to a temporary file and returns the file's path.
        /// </summary>
        public static string GetResourceFileContent(Assembly assembly, string name, bool toFile)
        {
            var resource = assembly.GetManifestResourceNames().First(n => n.EndsWith(name));
            var path = Path.Combine(Path.GetTempPath(), name);
            using (var stream = assembly.GetManifestResourceStream(resource))
            using (var file = File.Create(path))
                stream.CopyTo(file);
            return path;
        }
    }
}
