using System;
using System.Collections.Generic;
using BriviRa.Xsplit.AddinFramework;

// Forms measure text through libgdiplus, which is not safe to use from parallel test threads.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The host as the tests play it: properties from a table, bandwidth-test connections answered
    /// by the llnw ingest stand-in, and every function call recorded.
    /// </summary>
    public class TestHost : IAddinHost
    {
        public readonly Dictionary<string, string> Properties = new Dictionary<string, string> { { "medialibversion", "2.0.0.0" } };
        public readonly List<string> Calls = new List<string>();
        public readonly List<string> Notices = new List<string>();
        public Func<string, object[], object> Answer = (name, args) => null;

        public string GetProperty(string name) => Properties.TryGetValue(name, out var v) ? v : null;

        public object CallFunction2(string function, params object[] args)
        {
            Calls.Add(function);
            if (function == "startbwtest")
            {
                ((Action<string>)args[1])(LlnwIngest.Connect(((StartStreamArgs)args[0]).Channel.PreferredRtmpUrl));
                return true;
            }
            return Answer(function, args);
        }

        public bool HasLicense() => false;

        public void ShowGrowlNotification(string message, string title, string type) => Notices.Add(message);

        public bool IsStreaming(string channelName) => false;
    }
}
