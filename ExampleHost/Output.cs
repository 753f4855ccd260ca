/*
 * Saves and loads the host's outputs as one XML file, each output holding a form type name and a
 * channel. Channels are written by reflection: every public settable property that is a string
 * array or convertible from a string, plus the entries of the channel's non-public ExtraConfig
 * dictionary. ReadChannel reverses WriteChannel through the same property filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BriviRa.Xsplit.AddinFramework;

namespace ExampleHost
{
    /// <summary>
    /// One output: the service's form type and its channel. The list is kept in
    /// %LOCALAPPDATA%/ExampleHost/outputs.xml: each channel's public read/write properties and
    /// its rtmp_config dictionary (ExtraConfig).
    /// </summary>
    class Output
    {
        public string FormType;
        public Channel Channel;

        public static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExampleHost", "outputs.xml");

        /// <summary>
        /// Read by reflection and cast to Dictionary&lt;string, string&gt; wherever it is used.
        /// </summary>
        static readonly PropertyInfo ExtraConfig = typeof(Channel).GetProperty("ExtraConfig", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Recomputed on each use. Indexers and properties without a public setter are skipped, and
        /// string arrays pass by their own test instead of a converter from string.
        /// </summary>
        static IEnumerable<PropertyInfo> Properties => typeof(Channel).GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0
                && (p.PropertyType == typeof(string[]) || TypeDescriptor.GetConverter(p.PropertyType).CanConvertFrom(typeof(string))));

        public static List<Output> Load()
        {
            // No file yet means no outputs.
            if (!File.Exists(FilePath))
                return new List<Output>();
            return XDocument.Load(FilePath).Root.Elements("output").Select(e => new Output { FormType = (string)e.Attribute("type"), Channel = ReadChannel(e) }).ToList();
        }

        public static void Save(IEnumerable<Output> outputs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Overwrites the whole file each time.
            new XDocument(new XElement("outputs", outputs.Select(o => new XElement("output", new XAttribute("type", o.FormType), WriteChannel(o.Channel))))).Save(FilePath);
        }

        static IEnumerable<XElement> WriteChannel(Channel channel)
        {
            foreach (var p in Properties)
            {
                var value = p.GetValue(channel);
                // A string array becomes one i child per item. A null value is not written, so on
                // reload that property keeps the default a new Channel has.
                if (value is string[] items)
                    yield return new XElement("p", new XAttribute("n", p.Name), items.Select(i => new XElement("i", i)));
                else if (value != null)
                    yield return new XElement("p", new XAttribute("n", p.Name), TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(value));
            }
            foreach (var kv in (Dictionary<string, string>)ExtraConfig.GetValue(channel))
                yield return new XElement("x", new XAttribute("k", kv.Key), kv.Value);
        }

        static Channel ReadChannel(XElement e)
        {
            var channel = new Channel();
            var properties = Properties.ToDictionary(p => p.Name);
            foreach (var p in e.Elements("p"))
            {
                // Names that match no current property are skipped.
                if (!properties.TryGetValue((string)p.Attribute("n"), out var pi))
                    continue;
                pi.SetValue(channel, pi.PropertyType == typeof(string[])
                    ? p.Elements("i").Select(i => i.Value).ToArray()
                    : TypeDescriptor.GetConverter(pi.PropertyType).ConvertFromInvariantString(p.Value));
            }
            var extra = (Dictionary<string, string>)ExtraConfig.GetValue(channel);
            foreach (var x in e.Elements("x"))
                extra[(string)x.Attribute("k")] = x.Value;
            return channel;
        }
    }
}
