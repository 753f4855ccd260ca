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
            // Kick
            { "msgAuthExpiredOrInvalid", "The sign-in has expired or is no longer valid. Please sign in again." },
            { "msgAuthorizeRequired", "Please sign in first." },
            { "msgAPIError", "The service reported an error.{0}" },
            { "msgGetUsers_APIError", "The account could not be read.{0}" },
            { "msgGetChannels_APIError", "The channels could not be read.{0}" },
            { "msgPatchChannels_APIError", "The channel could not be updated: {0}" },
            { "msgOutputResolutionAdjustedToMaxSupported", "The output resolution {0} is above the maximum the service supports and was lowered." },
            { "msgOutputResolutionAdjustedToMaxSupported1", "The output resolution was lowered to {0}, the maximum the service supports." },
            { "msgStageResolutionAdjustedToMaxSupported", "The stage resolution {0} is above the maximum the service supports and was lowered." },
            { "msgMaxBitrateAdjustedToMaxSupported", "The bitrate {0} is above the maximum the service supports and was lowered." },
            // Dailymotion
            { "AutoRTMPServer", "Auto" },
            { "DefaultRTMPServer", "Default" },
            { "NewLiveVideo", "New live video" },
            { "btnAuthorize", "Authorize" },
            { "lblDeauthorize", "Sign out" },
            { "lblClickAuthorize", "Click Authorize to sign in" },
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
