// Stand-in for the host's XSplit.Localization library. The host's language files are not here:
// the localizer answers from a small English table of the keys that the plug-ins use without a
// default, else the default, else the key.
using System.Collections.Generic;

namespace XSplit.Localization.Localize
{
    public static class Localizer
    {
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "ofdThumbnailFilterText", "Image files" },
            { "ofdThumbnailTitle", "Select a thumbnail" },
            { "msgFileIsBiggerThan2MB", "The file is bigger than 2 MB." },
            { "msgFileDoesNotExist", "The file does not exist." },
        };

        /// <summary>
        /// The language code that the host's pages are given.
        /// </summary>
        public static string CultureJS => "en";

        public static string GetLocalizedText(string key, string defaultText = null)
        {
            return English.TryGetValue(key, out var text) ? text : defaultText ?? key;
        }
    }
}
