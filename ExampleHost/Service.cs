using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using BriviRa.Xsplit.AddinFramework;

namespace ExampleHost
{
    /// <summary>
    /// A service that a plug-in offers: its settings form type and the static ServiceName,
    /// MenuName and ServiceIcon that the form declares.
    /// </summary>
    class Service
    {
        public Type FormType;
        public string Name, MenuName;
        public Image Icon;

        /// <summary>
        /// Every non-abstract ChannelPropsForm1 subclass in the assemblies of the folder.
        /// </summary>
        public static List<Service> FindAll(string folder)
        {
            var services = new List<Service>();
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var t in types.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(ChannelPropsForm1))))
                    services.Add(new Service { FormType = t, Name = Static(t, "ServiceName") as string, MenuName = Static(t, "MenuName") as string, Icon = Static(t, "ServiceIcon") as Image });
            }
            return services;
        }

        static object Static(Type t, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            try { return t.GetField(name, flags)?.GetValue(null) ?? t.GetProperty(name, flags)?.GetValue(null); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The plug-in's settings form for the channel (null for a new output); null when the
        /// plug-in cancels in its constructor.
        /// </summary>
        public ChannelPropsForm1 CreateForm(IAddinHost host, Channel channel, bool showWizardOnLoad)
        {
            try
            {
                return (ChannelPropsForm1)Activator.CreateInstance(FormType, new ChannelPropsArgs { AddinHost = host, Channel = channel, ShowWizardOnLoad = showWizardOnLoad });
            }
            catch (TargetInvocationException e) when (e.InnerException is ChannelPropsCanceledException)
            {
                return null;
            }
        }
    }
}
