using System;
using System.ComponentModel;
using System.Globalization;

namespace BriviRa.Xsplit.AddinFramework.Classes
{
    public static class StaticClass
    {
        public static string ProductNameShort { get; set; } = "Broadcaster";

        public static bool UseBMSDKEnumForPlayout { get; set; }

        public static bool VceHmqBoostEnable { get; set; }

        public static bool IsNVENCSDK12PresetAvail { get; set; }

        public static string NvencParamLookaheadDepth { get; set; } = "";

        public static bool MultitrackCopy { get; set; }

        public static int AudioMode { get; set; }

        /// <summary>
        /// Developer debugging (the DEVDEBUG setting): the embedded pages log what they get.
        /// </summary>
        public static bool DevDebug { get; set; } = CheckConfig("DEVDEBUG", "devdebug", false);

        /// <summary>
        /// Sign-in pages open in the system browser, which calls back on a local port.
        /// </summary>
        public static bool UseExternalBrowserForAuth2 { get; set; } = true;

        /// <summary>
        /// A setting: the environment variable envKey, else a command-line argument
        /// "argKey:value" (a bare "argKey" means true), else def.
        /// </summary>
        public static T CheckConfig<T>(string envKey, string argKey, T def)
        {
            var value = Environment.GetEnvironmentVariable(envKey);
            if (value == null)
                foreach (var arg in Environment.GetCommandLineArgs())
                    if (arg.Equals(argKey, StringComparison.OrdinalIgnoreCase))
                        value = "1";
                    else if (arg.StartsWith(argKey + ":", StringComparison.OrdinalIgnoreCase))
                        value = arg.Substring(argKey.Length + 1);
            if (value == null)
                return def;
            try
            {
                if (typeof(T) == typeof(bool))
                    return (T)(object)(value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, value);
            }
            catch (Exception)
            {
                return def;
            }
        }
    }
}
