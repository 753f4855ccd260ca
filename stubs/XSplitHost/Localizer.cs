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
            // Limelight
            { "label1BroadcastShare", "Your stream address and key are ready to share: the link has been copied." },
            { "label1BroadcastShare1", "Your stream is starting. Share its address and key with your viewers." },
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
            // Vimeo
            { "msgCreateEvent_APIError", "The live event could not be created or updated.{0}" },
            { "msgLoadToken_APIError", "Your sign-in could not be checked.{0}" },
            { "UserHasNoLiveSubscription", "This account has no live streaming subscription." },
            { "UserHasNoLiveSubscriptionAndRoleCantCreateLive", "This account has no live streaming subscription, and your role can't create live events." },
            { "UserRoleCantCreateLive", "Your role on this team can't create live events." },
            // YouTube Live
            { "ofdThumbnailFilterText", "Image files" },
            { "ofdThumbnailTitle", "Select a thumbnail" },
            { "msgFileIsBiggerThan2MB", "The file is bigger than 2 MB." },
            { "msgFileDoesNotExist", "The file does not exist." },
            // Dailymotion
            { "AutoRTMPServer", "Auto" },
            { "DefaultRTMPServer", "Default" },
            { "NewLiveVideo", "New live video" },
            { "btnAuthorize", "Authorize" },
            { "lblDeauthorize", "Sign out" },
            { "lblClickAuthorize", "Click Authorize to sign in" },
            { "BwTester_Autosel", "Selecting the best server automatically" },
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
