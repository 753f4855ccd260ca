/*
 * Runs the host window: a list of saved outputs, buttons that act on the selected one, the
 * engine's channel XML and a log. Each output's plug-in form is created hidden through its
 * service, and its StreamAuth object does the plug-in's part of start, stop, stream info and ad
 * breaks; exceptions from those calls go through Refused. A started output stays in the running
 * dictionary with its form, start arguments, monitor and push connection until StopOutput removes
 * and disposes it. A one-second timer polls the monitors and stops any stream its plug-in ends.
 * The IAddinHost members answer the plug-ins' property and function requests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;
using XSplit.ControlLibrary.Extensions;

namespace ExampleHost
{
    /// <summary>
    /// The host's main window and its side of IAddinHost: the outputs and their settings forms,
    /// start (the plug-in's address, the engine's channel XML, the push and the monitor), stop,
    /// ad breaks and bandwidth tests.
    /// </summary>
    partial class MainForm : Form, IAddinHost
    {
        /// <summary>
        /// The same XML is returned as the "settings" property. CopyLink reads its enableCopyLink
        /// attribute, and when that is "1" a start copies the share link to the clipboard.
        /// </summary>
        const string Settings = "<xmlsettings><Broadcaster><General><configuration><other enableCopyLink=\"1\"/></configuration></General></Broadcaster></xmlsettings>";
        static readonly bool CopyLink = (string)XElement.Parse(Settings).Descendants("other").Single().Attribute("enableCopyLink") == "1";

        readonly List<Service> services = Service.FindAll(AppDomain.CurrentDomain.BaseDirectory);
        readonly List<Output> outputs = Output.Load();
        /// <summary>
        /// Keyed by the Output object itself, which has no Equals override, so replacing an
        /// output's Channel keeps its entry. An output counts as streaming while it has a key here.
        /// </summary>
        readonly Dictionary<Output, Running> running = new Dictionary<Output, Running>();
        readonly ListView list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
        readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        readonly TextBox xmlBox = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        readonly TextBox logBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 180 };
        readonly Button adButton;
        /// <summary>
        /// A Windows Forms timer, so PollMonitors runs on the UI thread once a second.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 1000 };
        /// <summary>
        /// Width and height as "w,h", read through the "resolution" property and changed by
        /// "setresolution".
        /// </summary>
        string resolution = "1920,1080";

        /// <summary>
        /// A started output: its plug-in form (not shown), the start arguments, the monitor and
        /// the push connection.
        /// </summary>
        class Running
        {
            public ChannelPropsForm1 Form;
            public StartStreamArgs Args;
            public IStreamStat Monitor;
            public TcpClient Push;
        }

        public MainForm()
        {
            Text = "Example host";
            Size = new Size(1100, 720);
            list.Columns.Add("Name", 220);
            list.Columns.Add("Service", 120);
            list.Columns.Add("Status", 300);
            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(list);
            split.Panel2.Controls.Add(xmlBox);
            Controls.Add(split);
            Controls.Add(logBox);
            Controls.Add(buttons);
            split.SplitterDistance = 640;

            var addMenu = new ContextMenuStrip();
            foreach (var s in services)
                addMenu.Items.Add(s.MenuName ?? s.Name, s.Icon, (o, e) => AddOutput(s));
            AddButton("Add", (o, e) => addMenu.Show((Control)o, 0, ((Control)o).Height));
            AddButton("Edit", (o, e) => OnSelected(EditOutput));
            AddButton("Remove", (o, e) => OnSelected(RemoveOutput));
            AddButton("Start", (o, e) => OnSelected(output => StartOutput(output, false)));
            AddButton("Stop", (o, e) => OnSelected(StopOutput));
            AddButton("Test bandwidth", (o, e) => OnSelected(output => StartOutput(output, true)));
            AddButton("Stream info", (o, e) => OnSelected(EditStreamInfo));
            adButton = AddButton("Ad break", (o, e) => OnSelected(AdBreak));
            list.SelectedIndexChanged += (o, e) => UpdateAdButton();
            list.DoubleClick += (o, e) => OnSelected(EditOutput);
            timer.Tick += (o, e) => PollMonitors();
            timer.Start();
            // Stops every running output when the window closes. The keys are copied first because
            // StopOutput removes entries from running during the loop.
            FormClosing += (o, e) => { foreach (var output in running.Keys.ToList()) StopOutput(output); };

            Log(string.Format("Services: {0}", services.Count == 0 ? "none (no plug-in beside the exe)" : string.Join(", ", services.Select(s => s.Name))));
            Log("Outputs are kept in " + Output.FilePath);
            ShowOutputs();
        }

        Button AddButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            buttons.Controls.Add(button);
            return button;
        }

        Output Selected => list.SelectedItems.Count > 0 ? (Output)list.SelectedItems[0].Tag : null;

        void OnSelected(Action<Output> action)
        {
            if (Selected != null)
                action(Selected);
        }

        void ShowOutputs()
        {
            // Read before Clear, which drops the selection, so the same output is selected again
            // in the rebuilt list.
            var selected = Selected;
            list.Items.Clear();
            foreach (var output in outputs)
            {
                // An output whose form type matches no loaded service still shows, named by its
                // type. A running output starts as "streaming" until PollMonitors adds the
                // monitor's details.
                var item = new ListViewItem(new[] { output.Channel.Name, ServiceOf(output)?.Name ?? output.FormType + " (plug-in missing)", running.ContainsKey(output) ? "streaming" : "" }) { Tag = output };
                list.Items.Add(item);
                item.Selected = output == selected;
            }
            UpdateAdButton();
        }

        void UpdateAdButton()
        {
            // Only a running output whose plug-in form reports SupportsAds enables the ad button.
            adButton.Enabled = Selected != null && running.TryGetValue(Selected, out var r) && r.Form.SupportsAds;
        }

        void Save()
        {
            Output.Save(outputs);
            ShowOutputs();
        }

        Service ServiceOf(Output output) => services.FirstOrDefault(s => s.FormType.FullName == output.FormType);

        /// <summary>
        /// The plug-in's form for the output, not shown; null (logged) when the plug-in is
        /// missing or cancels.
        /// </summary>
        ChannelPropsForm1 CreateForm(Service service, Channel channel, bool showWizardOnLoad)
        {
            // A missing service gives a null form without calling any plug-in code.
            var form = service?.CreateForm(this, channel, showWizardOnLoad);
            // As the host does, the plug-in's sign-in logic gets the output's account before any call.
            if (form?.StreamAuth != null && channel != null && string.IsNullOrEmpty(form.StreamAuth.Username))
                form.StreamAuth.Username = channel.Username;
            if (form == null)
                Log(service == null ? "The output's plug-in is missing." : service.Name + ": cancelled by the plug-in.");
            return form;
        }

        void AddOutput(Service service)
        {
            // No channel is passed, and the wizard shows on load. After OK, the channel the form
            // holds becomes the new output's channel.
            using (var form = CreateForm(service, null, true))
                if (form != null && form.ShowDialog(this) == DialogResult.OK)
                {
                    outputs.Add(new Output { FormType = service.FormType.FullName, Channel = form.Channel });
                    Save();
                }
        }

        void EditOutput(Output output)
        {
            // The form gets a clone, so Cancel leaves the stored channel untouched. Abort from the
            // plug-in form removes the output, and a null form matches no case and does nothing.
            using (var form = CreateForm(ServiceOf(output), output.Channel.Clone(), false))
                switch (form?.ShowDialog(this))
                {
                    case DialogResult.OK:
                        output.Channel = form.Channel;
                        Save();
                        break;
                    case DialogResult.Abort:
                        RemoveOutput(output);
                        break;
                }
        }

        void RemoveOutput(Output output)
        {
            // Stopping first lets the plug-in's stop hooks run before the output is dropped.
            StopOutput(output);
            outputs.Remove(output);
            Save();
        }

        /// <summary>
        /// Start, or the bandwidth test: the plug-in's CheckRtmp and GetRtmp give the address;
        /// a stream then shows the engine's channel XML, starts the push and runs the monitor.
        /// </summary>
        void StartOutput(Output output, bool bandwidthTest)
        {
            // An output runs at most once at a time.
            if (running.ContainsKey(output))
                return;
            // A clone, so the plug-in's changes reach the saved output only through
            // SaveChannelChanges below.
            var form = CreateForm(ServiceOf(output), output.Channel.Clone(), false);
            if (form == null)
                return;
            var auth = form.StreamAuth;
            var channel = auth.Channel;
            var args = new StartStreamArgs { Channel = channel, formToBeDisposed = form, xsplitbwtest = bandwidthTest };
            Log((bandwidthTest ? "Testing bandwidth: " : "Starting: ") + channel.Name);
            var started = false;
            // CheckRtmp runs before GetRtmp. If either throws, Refused has already shown the
            // error, and the unused form is disposed.
            if (Refused(channel.Name, () => { auth.CheckRtmp(); started = auth.GetRtmp(args); }))
            {
                form.Dispose();
                return;
            }
            // An exception message wins over a cancel. A cancel without an exception only logs.
            // GetRtmp returning false with neither cancel nor exception logs and shows "the
            // plug-in refused to start the output" in an error box.
            if (!started || args.Cancel)
            {
                var why = args.Exception?.Message ?? (args.Cancel ? "cancelled" : "the plug-in refused to start the output");
                Log("Start refused: " + why);
                if (args.Exception != null || !args.Cancel)
                    MessageBox.Show(this, why, channel.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                form.Dispose();
                return;
            }
            // The saved output takes a copy of the plug-in's channel, not the object the stream
            // goes on using.
            if (args.SaveChannelChanges)
            {
                output.Channel = args.Channel.Clone();
                Save();
            }
            // Non-empty RtmpUrl and StreamName from the arguments override the channel's own, so
            // the XML shown below carries the address GetRtmp handed out.
            channel = args.Channel ?? channel;
            if (!string.IsNullOrEmpty(args.RtmpUrl))
                channel.RtmpUrl = args.RtmpUrl;
            if (!string.IsNullOrEmpty(args.StreamName))
                channel.StreamName = args.StreamName;
            // The test ends here: it logs the address and key, runs the plug-in's after-stop hook
            // and disposes the form, with no push, monitor or running entry.
            if (bandwidthTest)
            {
                Log(string.Format("Bandwidth test address: {0}  stream key: {1}", args.RtmpUrl, args.StreamName));
                auth.OnAfterStreamStop(args);
                form.Dispose();
                return;
            }
            xmlBox.Text = Indent(channel.ToXml());
            if (!string.IsNullOrEmpty(args.ShareLinkNotificationMessage))
                Log(args.ShareLinkNotificationMessage);
            // A link in the arguments is preferred over the one on the auth object.
            if (!string.IsNullOrEmpty(args.ShareLink ?? auth.ShareLink))
            {
                Log("Share link: " + (args.ShareLink ?? auth.ShareLink));
                if (CopyLink)
                    Clipboard.SetText(args.ShareLink ?? auth.ShareLink);
            }
            // Push returns null when it cannot connect, and the output still counts as running.
            // The monitor comes from the arguments if the plug-in set one, otherwise from the
            // form, and may be null.
            var r = new Running { Form = form, Args = args, Push = Push(args) };
            r.Monitor = args.StreamMonitor ?? form.CreateStreamMonitor(channel.Name);
            r.Monitor?.Start();
            running[output] = r;
            ShowOutputs();
        }

        /// <summary>
        /// The host's own stream info step: the plug-in's prestream parameters (JSON) to edit,
        /// handed back through SetPrestreamParams and kept with the output.
        /// </summary>
        void EditStreamInfo(Output output)
        {
            using (var form = CreateForm(ServiceOf(output), output.Channel.Clone(), false))
            {
                string json = null;
                // A null form skips the plug-in call and leaves json null, which ends the method
                // at the edited check; a throw ends it at once. When json is present, the user
                // edits it in InputBox, whose Cancel also gives null.
                if (form != null && Refused(output.Channel.Name, () => json = form.StreamAuth.GetPrestreamParams()))
                    return;
                if (form != null && json == null)
                    Log(output.Channel.Name + ": the plug-in has no stream info.");
                var edited = json == null ? null : InputBox("Stream info", output.Channel.Name, json);
                if (edited == null)
                    return;
                var accepted = false;
                if (Refused(output.Channel.Name, () => accepted = form.StreamAuth.SetPrestreamParams(edited)))
                    return;
                if (!accepted)
                {
                    Log(output.Channel.Name + ": the plug-in refused the stream info.");
                    return;
                }
                // The form's channel is the clone as the plug-in changed it.
                output.Channel = form.Channel;
                Save();
                Log(output.Channel.Name + ": stream info " + edited);
            }
        }

        /// <summary>
        /// The engine's push, as the service stand-in sees it: a TCP connection to the ingest
        /// address with the stream key as its first line, held until Stop.
        /// </summary>
        TcpClient Push(StartStreamArgs args)
        {
            var client = new TcpClient();
            try
            {
                var uri = new Uri(args.RtmpUrl);
                var port = uri.Port > 0 ? uri.Port : uri.Scheme == "rtmps" ? 443 : 1935;
                var key = args.StreamName;
                var streamId = Regex.Match(uri.Query, "[?&]streamid=([^&]*)");
                if (uri.Scheme == "srt" && streamId.Success)
                    key = Uri.UnescapeDataString(streamId.Groups[1].Value);
                // Waits at most 5000 ms. A failed connect comes out of Wait as an
                // AggregateException, which the catch unwraps with GetBaseException.
                if (!client.ConnectAsync(uri.Host, port).Wait(5000))
                    throw new TimeoutException("no answer from " + uri.Host + ":" + port);
                // The key and a newline form the only line written.
                var line = Encoding.UTF8.GetBytes(key + "\n");
                client.GetStream().Write(line, 0, line.Length);
                Log(string.Format("Pushing to {0}:{1}", uri.Host, port));
                return client;
            }
            catch (Exception e)
            {
                Log("Push not connected: " + e.GetBaseException().Message);
                client.Close();
                return null;
            }
        }

        static string Indent(string xml)
        {
            var text = new StringBuilder();
            // Each attribute goes on its own line, and the XML declaration is left out.
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, NewLineOnAttributes = true, OmitXmlDeclaration = true }))
                XDocument.Parse(xml).Save(writer);
            return text.ToString();
        }

        void PollMonitors()
        {
            // Only running outputs with a monitor are read. With status text live, 5 viewers, a
            // peak of 8 and 20 in all, the row reads "streaming: live, viewers 5 (max 8, total
            // 20)". Viewer counts appear only when the monitor supports them and does not hide
            // them.
            foreach (ListViewItem item in list.Items)
            {
                var output = (Output)item.Tag;
                if (!running.TryGetValue(output, out var r) || r.Monitor == null)
                    continue;
                var m = r.Monitor;
                var status = "streaming";
                if (!string.IsNullOrEmpty(m.BroadcastStatusText))
                    status += ": " + m.BroadcastStatusText;
                if (m.SupportViewerCount && !m.HideViewerCount)
                    status += string.Format(", viewers {0} (max {1}, total {2})", m.Viewers, m.MaxViewers, m.TotalViewers);
                if (m.GetProperty("PropAdsStatus") != null)
                    status += ", ads: " + m.GetProperty("PropAdsStatus");
                item.SubItems[2].Text = status;
                m.CheckStreamStatus(out var stop);
                // StopOutput rebuilds the list, so the loop ends here rather than walking the
                // rebuilt items. Other outputs are checked again on the next tick.
                if (stop)
                {
                    Log(output.Channel.Name + ": the plug-in stopped the stream (" + status + ")");
                    StopOutput(output);
                    return;
                }
            }
        }

        void StopOutput(Output output)
        {
            if (!running.TryGetValue(output, out var r))
                return;
            // Removed first, so a second call returns at once, and isstreaming and IsStreaming
            // already leave this output out while the plug-in hooks run.
            running.Remove(output);
            var auth = r.Form.StreamAuth;
            // The plug-in's before-stop hook runs before its monitor stops and the after-stop hook
            // runs after it; then the push closes and the form is disposed.
            auth.OnBeforeStreamStop(r.Args);
            r.Monitor?.Stop();
            auth.OnAfterStreamStop(r.Args);
            r.Push?.Close();
            r.Form.Dispose();
            Log("Stopped: " + output.Channel.Name);
            ShowOutputs();
        }

        void AdBreak(Output output)
        {
            if (!running.TryGetValue(output, out var r))
                return;
            // 30 seconds is asked for. The plug-in may change length through ref, and the log
            // shows the value it left.
            ushort length = 30;
            var ok = false;
            if (Refused(output.Channel.Name, () => ok = r.Form.StreamAuth.ShowAds(r.Args.Channel, ref length, r.Monitor)))
                return;
            Log(string.Format("Ad break: {0}, {1} s", ok ? "started" : "not started", length));
        }

        /// <summary>
        /// A plug-in's call that throws is shown as refused (log and error box), and the host goes on.
        /// </summary>
        bool Refused(string name, Action call)
        {
            try
            {
                call();
                return false;
            }
            catch (Exception e)
            {
                Log(name + ": refused: " + e.Message);
                MessageBox.Show(this, e.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return true;
            }
        }

        void Log(string line)
        {
            // Each line is prefixed with the local time as HH:mm:ss.
            this.InvokeIfRequired(() => logBox.AppendText(DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine));
        }

        // IAddinHost

        public string GetProperty(string name)
        {
            switch (name)
            {
                // An older media library, so plug-ins sign in through the bandwidth-test connection.
                case "medialibversion": return "2.0.0.0";
                case "settings": return Settings;
                // "True"/"False": the plug-ins read it with Convert.ToBoolean and bool.TryParse.
                case "isstreaming": return (running.Count > 0).ToString();
                case "resolution": return resolution;
                case "framerate": return "30";
                default: return null;
            }
        }

        public object CallFunction2(string function, params object[] args)
        {
            // Arguments are read by position and cast without checks, so each function expects the
            // count and types its case reads.
            switch (function)
            {
                case "getmainform":
                    return this;
                case "showgrowlnotice":
                    ShowGrowlNotification((string)args[0], (string)args[1], (string)args[2]);
                    return null;
                case "setresolution":
                    resolution = (string)args[0];
                    Log("Stage resolution: " + resolution);
                    return null;
                case "enable-mainmenu":
                    // With no argument the buttons are enabled; otherwise the first argument
                    // decides.
                    this.InvokeIfRequired(() => buttons.Enabled = args.Length == 0 || (bool)args[0]);
                    return null;
                case "getlanguage":
                    return "{}";
                case "GetMixerRect":
                    return Bounds;
                case "getfile":
                    // Arguments are the filter, initial folder, title, multiselect flag and owner
                    // window, with this form as the fallback owner. Only dialog.FileName is
                    // returned, so when several files are chosen just the first comes back.
                    using (var dialog = new OpenFileDialog { Filter = (string)args[0], InitialDirectory = (string)args[1], Title = (string)args[2], Multiselect = (bool)args[3] })
                        return dialog.ShowDialog(args[4] as IWin32Window ?? this) == DialogResult.OK ? dialog.FileName : null;
                case "startbwtest":
                    // The start arguments' channel gives the address. The callback in args[1] gets
                    // the string LlnwIngest.Connect returns, and the call always reports true.
                    var url = ((StartStreamArgs)args[0]).Channel.PreferredRtmpUrl;
                    Log("Bandwidth test connection to " + url);
                    // The engine's tester is not rebuilt: the llnw ingest stand-in answers the connect.
                    ((Action<string>)args[1])(LlnwIngest.Connect(url));
                    return true;
                case "stopbwtest":
                    return null;
                default:
                    Log("Host function not known: " + function);
                    return null;
            }
        }

        public bool HasLicense() => false;

        public void ShowGrowlNotification(string message, string title, string type)
        {
            Log(string.Format("[{0}] {1}: {2}", type, title, message));
        }

        /// <summary>
        /// Matches by channel name, so any running output with that name counts.
        /// </summary>
        public bool IsStreaming(string channelName) => running.Keys.Any(o => o.Channel.Name == channelName);

        /// <summary>
        /// Returns the edited text on OK and null on cancel, which callers treat as nothing to do.
        /// </summary>
        string InputBox(string title, string prompt, string text)
        {
            using (var dialog = new Form { Text = title, Size = new Size(400, 150), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
            {
                var box = new TextBox { Text = text, Left = 10, Top = 35, Width = 360 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 214, Top = 70 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 295, Top = 70 };
                dialog.Controls.AddRange(new Control[] { new Label { Text = prompt, Left = 10, Top = 10, Width = 360 }, box, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                return dialog.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
