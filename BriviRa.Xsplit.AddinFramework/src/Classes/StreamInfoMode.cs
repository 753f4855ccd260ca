/*
 * Converts stream-info modes to and from the strings used on the JavaScript side, and picks a mode
 * from a saved string or, when none is saved, from an older boolean setting. Unknown strings fall
 * back to AskEveryTime.
 */
using System;

namespace BriviRa.Xsplit.AddinFramework.Classes
{
    /// <summary>
    /// Whether the stream info is asked for at every start or saved as the default.
    /// </summary>
    public enum StreamInfoMode
    {
        AskEveryTime,
        SaveAsDefault,
        AskEveryTimeButDoNotSave,
    }

    public static class StreamInfoModeHelper
    {
        public const string JsAskEveryTime = "askEveryTime";
        public const string JsSaveAsDefault = "saveAsDefault";
        public const string JsAskEveryTimeButDoNotSave = "askEveryTimeButDoNotSave";
        public static readonly StreamInfoMode DefaultMode = StreamInfoMode.AskEveryTime;

        public static string ToJsString(StreamInfoMode mode)
        {
            // Any value outside the three named members, such as a cast integer, gives
            // "askEveryTime".
            return mode == StreamInfoMode.SaveAsDefault
                ? JsSaveAsDefault
                : mode == StreamInfoMode.AskEveryTimeButDoNotSave
                ? JsAskEveryTimeButDoNotSave
                : JsAskEveryTime;
        }

        public static StreamInfoMode ParseJsOrDefault(string value)
        {
            // Matching is ordinal and case-sensitive, so "SaveAsDefault" or null gives
            // DefaultMode.
            return JsSaveAsDefault.Equals(value, StringComparison.Ordinal)
                ? StreamInfoMode.SaveAsDefault
                : JsAskEveryTimeButDoNotSave.Equals(value, StringComparison.Ordinal)
                ? StreamInfoMode.AskEveryTimeButDoNotSave
                : DefaultMode;
        }

        public static StreamInfoMode FromLegacyAlwaysUseThisInfo(bool alwaysUseThisInfo)
        {
            return alwaysUseThisInfo
                ? StreamInfoMode.SaveAsDefault
                : StreamInfoMode.AskEveryTime;
        }

        public static StreamInfoMode Resolve(string streamInfoMode, bool legacyAlwaysUseThisInfo)
        {
            // Only a null or empty string defers to the boolean: ("", true) gives SaveAsDefault,
            // while ("bogus", true) gives AskEveryTime.
            return !string.IsNullOrEmpty(streamInfoMode)
                ? ParseJsOrDefault(streamInfoMode)
                : FromLegacyAlwaysUseThisInfo(legacyAlwaysUseThisInfo);
        }
    }
}
