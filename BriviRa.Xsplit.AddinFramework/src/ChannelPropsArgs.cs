using System;
using System.Collections.Generic;

namespace BriviRa.Xsplit.AddinFramework
{
    /// <summary>
    /// What the host hands to a plug-in's settings form when it opens it.
    /// </summary>
    public class ChannelPropsArgs
    {
        public IAddinHost AddinHost { get; set; }
        public Channel Channel { get; set; }
        public bool ShowWizardOnLoad { get; set; }
        public IDictionary<string, int> IntegerProperties { get; } = new Dictionary<string, int>();

        public int GetIntegerProperty(string name) => IntegerProperties.TryGetValue(name, out var value) ? value : 0;
    }

    public class ChannelPropsCanceledException : Exception
    {
        public ChannelPropsCanceledException(string message) : base(message) { }
    }
}
