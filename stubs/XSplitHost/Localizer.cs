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
            // Dailymotion
            { "AutoRTMPServer", "Auto" },
            { "DefaultRTMPServer", "Default" },
            { "NewLiveVideo", "New live video" },
            { "btnAuthorize", "Authorize" },
            { "lblDeauthorize", "Sign out" },
            { "lblClickAuthorize", "Click Authorize to sign in" },
            { "msgAuthorizeRequired", "Please authorize first." },
            { "msgAuthExpiredOrInvalid", "Your authorization has expired or is invalid. Please authorize again." },
            { "msgAPIError", "The service did not answer as expected. Please try again later." },
            { "lblNumAds", "Number of ads (1-10):" },
            { "BwTester_Autosel", "Selecting the best server automatically" },
        };

        /// <summary>
        /// The user's language as the dialog pages name it.
        /// </summary>
        public static string CultureJS => "en-US";

        public static string GetLocalizedText(string key, string defaultText = null)
        {
            return English.TryGetValue(key, out var text) ? text : defaultText ?? key;
        }
    }
}
