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
            ["msgAPIError"] = "The service returned an error.{0}",
            ["msgAuthExpiredOrInvalid"] = "Your sign-in has expired or is no longer valid. Please sign in again.",
            ["msgCreateEvent_APIError"] = "The live event could not be created or updated.{0}",
            ["msgLoadToken_APIError"] = "Your sign-in could not be checked.{0}",
            ["UserHasNoLiveSubscription"] = "This account has no live streaming subscription.",
            ["UserHasNoLiveSubscriptionAndRoleCantCreateLive"] = "This account has no live streaming subscription, and your role can't create live events.",
            ["UserRoleCantCreateLive"] = "Your role on this team can't create live events.",
        };

        public static string GetLocalizedText(string key, string defaultText = null)
        {
            return English.TryGetValue(key, out var text) ? text : defaultText ?? key;
        }
    }
}
