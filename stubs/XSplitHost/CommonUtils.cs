// Stand-in for the host's XSplit.CommonUtils library: only the members that the plug-ins call.
using System.IO;
using System.Linq;

namespace XSplit.CommonUtils
{
    public static class Utils
    {
        public static string ReplaceInvalidPathFileCharacters(string name, string replacement)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' });
            foreach (var c in invalid.Distinct())
                name = name.Replace(c.ToString(), replacement);
            return name;
        }
    }
}
