/*
 * Provides the properties form for an X Live output channel. It builds a custom account and source
 * panel inside the inherited channel group, binds an API client to a centrally stored account, and
 * lists, creates and deletes ingest sources. The button handlers go through Run, which uses a busy
 * flag to drop overlapping work and, for account-changing actions, holds an exclusive lock file.
 * InitializeAccount loads the saved account reference, user id, source selection and stream info
 * from the channel once, and SaveMetadata writes them back. ValidateAndSave reconciles the
 * account, saves, then checks the encoder against the host mixer's resolution and frame rate,
 * restoring a backup if that fails.
 */
namespace XLive;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using XSplit.ControlLibrary;

public class Props : ChannelPropsForm1 {
    /// <summary>
    /// Keys in the channel's RTMP config that hold the per-output account reference and the encoded
    /// source selection. InitializeAccount reads them and SaveMetadata writes them.
    /// </summary>
    private const string AccountKey = "xlive_account_ref";
    private const string SourceSelectionKey = "xlive_source_selection";
    public static string ServiceName = "XLive";
    public static string MenuName = "X Live";
    /// <summary>
    /// Built once during type initialization from the embedded logo. A missing resource makes the
    /// stream null, and that surfaces as an exception when the image is read.
    /// </summary>
    public static Bitmap ServiceIcon = CreateIcon(16);
    public override Guid _serviceId => new("0748F1DB-8CD5-497A-B075-AF4BD48C3BA3");

    private readonly XApi api = new();
    /// <summary>
    /// Cancelled on form close and on dispose. Every network call, and the sign-in dialog's linked
    /// token, observes it, so closing the form abandons pending work.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Label account = new(), status = new();
    private readonly Button connect = new(), refresh = new(), refreshSourcesButton = new(), disconnect = new();
    private readonly Button createSource = new(), deleteSource = new();
    private readonly ToolTip sourceTips = new() { ShowAlways = true };
    private readonly ComboBox source = new();
    private readonly Panel content = new();
    private readonly Button streamInfoButton = new();
    /// <summary>
    /// The last list fetched from the service, plus any source created here. RebuildSources mirrors
    /// it into the combo box.
    /// </summary>
    private readonly List<SourceChoice> sourceChoices = new();
    private BroadcastSettings? streamInfo;
    private string? streamInfoError;
    /// <summary>
    /// Static, so it is shared by every Props instance in the process. It is a 0/1 flag set with
    /// Interlocked so that only one sign-in dialog can be open at a time.
    /// </summary>
    private static int authorizing;
    /// <summary>
    /// busy makes Run and ValidateAndSave refuse to start while work is pending. initialized makes
    /// InitializeAccount run once. layingOut blocks re-entry into LayoutNativeSections.
    /// sourceRefreshRequired marks a create or delete whose result is unconfirmed and keeps those
    /// buttons disabled until a later list load clears it.
    /// </summary>
    private bool busy, initialized, resourcesDisposed, nativeUiLoaded, layingOut, sourceRefreshRequired;
    private string? selectedUserId;
    /// <summary>
    /// sourceUiUpdating silences the selection handler while RebuildSources repopulates the combo.
    /// sourceListLoaded records whether the list came from the server, which decides if a missing
    /// saved source is shown as unavailable.
    /// </summary>
    private bool sourceUiUpdating, sourceListLoaded;
    /// <summary>
    /// selectedSourceUserId is the account the selection was made under. RefreshSources and
    /// ValidateAndSave drop the selection when it no longer matches the bound session.
    /// </summary>
    private string? selectedSourceId, selectedSourceName, selectedSourceUserId;
    /// <summary>
    /// Load-time problems shown in the status label, in the order loadError, then
    /// sourceSelectionError, then the stream-info error.
    /// </summary>
    private string? loadError, sourceSelectionError;

    public Props() {
        _serviceName = ServiceName;
        StreamAuth = new Auth(this);
        pictureBox1.Image = CreateIcon(64);
        pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
        // Service defaults: 720p at 30 fps, the only allowed audio codec, and audio bitrate in
        // bits per second (128000 is 128 kbps).
        ChannelDefaults2 = new Channel {
            ServiceName = ServiceName,
            VCodec = Channel.X264EncoderKey,
            ACodec = "libw7aac",
            AudioFormat = "17",
            ABitRate = "128000",
            MaxBitrate = "4000k",
            BufferSize = "4000k",
            Quality = "25",
            CBR = "2",
            KeyInt = "3",
            Preset = "veryfast",
            X264Presets = ["veryfast"],
            RtmpUrl = "",
            StreamName = "",
            VideoWidth = 1280,
            VideoHeight = 720,
            DontUseDefaultMixerResolution = true,
            Framerate = "30",
            Frametime = "333333",
            DontUseDefaultMixerFPS = true
        };
        // A clone, so edits made through the form never alter ChannelDefaults2.
        Channel = ChannelDefaults2.Clone();
        FetchChannelsOnUsernameInput = false;
        RequiresLogin = true;
        SelectFlashUserAgent = false;
        // Remove unsupported audio choices from the ordinary UI.
        foreach (string key in AudioCodecs.Keys.Where(k => k != "libw7aac").ToArray()) AudioCodecs.Remove(key);
        // Keeps only the audio formats whose keys start with 17| or 18|. These match the two
        // AudioBitrates entries filled below.
        foreach (string key in AudioFormatsEx.Keys.Where(k => !k.StartsWith("17|") && !k.StartsWith("18|")).ToArray()) AudioFormatsEx.Remove(key);
        AudioBitrates.Clear();
        // Values are in bits per second, the same unit as the ABitRate default of 128000.
        AudioBitrates[17] = new[] {64000,96000,128000};
        AudioBitrates[18] = new[] {64000,96000,128000};
        // Runs after the base designer controls exist, because it hides and reparents into
        // grpChannel.
        BuildUi();
    }
    /// <summary>
    /// Host-facing constructor. A null argument keeps the default channel. Resetting initialized
    /// ensures the first InitializeAccount reads the supplied Channel rather than the defaults.
    /// </summary>
    public Props(ChannelPropsArgs args) : this() {
        if (args == null) return;
        isAdding = args.ShowWizardOnLoad;
        Host = args.AddinHost;
        if (args.Channel != null) Channel = args.Channel;
        initialized = false;
    }

    /// <summary>
    /// Draws the embedded PNG stretched into a size-by-size square on a transparent bitmap with
    /// bicubic filtering. The caller owns the returned bitmap.
    /// </summary>
    private static Bitmap CreateIcon(int size = 16) {
        var output = new Bitmap(size, size);
        using var stream = typeof(Props).Assembly.GetManifestResourceStream("XLive.Assets.x-logo-white.png")!;
        using var source = Image.FromStream(stream);
        using var g = Graphics.FromImage(output);
        g.Clear(Color.Transparent);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(source, new Rectangle(0, 0, size, size));
        return output;
    }

    /// <summary>
    /// Stacks the account label, stream info button, source row, hint, account buttons and status
    /// in one full-width column table. That table is the only child of content and later gets sized
    /// by LayoutNativeSections.
    /// </summary>
    private void BuildUi() {
        Text = "X Live Properties";
        const AnchorStyles anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnCancel.Anchor = btnOK.Anchor = anchor;
        btnDeleteChannel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        content.Dock = DockStyle.Fill;
        content.BackColor = Color.Transparent;
        content.ForeColor = Color.White;
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(3, 3, 3, 0), ColumnCount = 1, RowCount = 4 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        account.AutoSize = true;
        account.Text = "Not connected";
        account.Margin = new Padding(0, 0, 0, 6);
        panel.Controls.Add(account);
        ConfigureButton(streamInfoButton, "Set stream info");
        panel.Controls.Add(streamInfoButton);
        streamInfoButton.Click += (s, e) => EditStreamInfo();
        var sourceRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        sourceRow.Controls.Add(new Label { Text = "Source", AutoSize = true, Padding = new Padding(0, 5, 5, 0) });
        source.Width = 360; source.DropDownStyle = ComboBoxStyle.DropDownList; sourceRow.Controls.Add(source);
        ConfigureButton(createSource, "Create"); ConfigureButton(deleteSource, "Delete");
        sourceRow.Controls.Add(createSource); sourceRow.Controls.Add(deleteSource);
        panel.Controls.Add(sourceRow);
        panel.Controls.Add(new Label { Text = "Creating or deleting a source takes effect immediately on X.", AutoSize = true, ForeColor = Color.Silver, Margin = new Padding(0, 2, 0, 6) });
        source.SelectedIndexChanged += (s, e) => {
            // Ignores the selection events raised while RebuildSources fills the list, so
            // rebuilding never rewrites the selection fields.
            if (sourceUiUpdating) return;
            // Disabled rows are only a UI guard; never turn one into the selection.
            if (source.SelectedItem is not SourceItem item || item.Unavailable) return;
            selectedSourceId = item.Choice?.Id;
            selectedSourceName = item.Choice?.Name;
            // Records the current session's user with the choice, so a later account switch can
            // detect that the selection is stale. Picking the placeholder clears all three fields.
            selectedSourceUserId = item.Choice == null ? null : api.Session?.UserId;
            sourceSelectionError = null;
            UpdateUi();
        };
        var accountRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        ConfigureButton(connect, "Select X Live account");
        ConfigureButton(refresh, "Refresh account");
        ConfigureButton(refreshSourcesButton, "Refresh sources");
        ConfigureButton(disconnect, "Disconnect");
        accountRow.Controls.AddRange(new Control[] { connect, refresh, refreshSourcesButton, disconnect }); panel.Controls.Add(accountRow);
        status.AutoSize = true; status.MaximumSize = new Size(490, 0); status.Margin = new Padding(0, 4, 0, 4);
        panel.Controls.Add(status);
        content.Controls.Add(panel);
        // Hides every existing control in the inherited group before adding content, so only the
        // custom panel shows there.
        foreach (Control control in grpChannel.Controls) control.Visible = false;
        grpChannel.Controls.Add(content);
        grpChannel.Text = "X Live account";
        content.BringToFront();
        // Requires a host with both central-account interfaces. The picker returns a user id or a
        // sentinel that triggers a fresh authorization. The cancellation check after the modal
        // picker stops work if the form closed meanwhile. Changing users drops the old sources.
        // Because changesAccount is true, this runs under the output lock.
        connect.Click += async (s, e) => await Run(async () => {
            if (!(Host is IAuthAccountHost centralAccounts) || Host is not IAuthAccountRefreshHost)
                throw new InvalidOperationException("X Live requires a newer Broadcaster build with central authentication.");
            string? chosen = centralAccounts.ShowAuthAccountPicker(CentralAccountSession.Service, selectedUserId, owner => AuthorizeCentral(owner as IWin32Window));
            if (string.IsNullOrEmpty(chosen)) return;
            if (chosen == "__authorize_new__") chosen = AuthorizeCentral(this);
            if (string.IsNullOrEmpty(chosen)) return;
            lifetime.Token.ThrowIfCancellationRequested();
            api.Bind(Host, chosen);
            if (selectedUserId != chosen) ClearSources();
            selectedUserId = chosen;
            await RefreshSources();
        }, true);
        // Refreshes the account tokens, then the source list. It runs without the lock file
        // because it changes neither the account nor its sources.
        refresh.Click += async (s, e) => await Run(async () => { await api.Refresh(lifetime.Token); await RefreshSources(); });
        refreshSourcesButton.Click += async (s, e) => await Run(RefreshSources);
        createSource.Click += async (s, e) => await Run(CreateSource, true);
        deleteSource.Click += async (s, e) => await Run(DeleteSource, true);
        // Only unbinds this output. The centrally stored account is kept, as the status text says.
        disconnect.Click += async (s, e) => await Run(() => { selectedUserId = null; api.Bind(Host, null); ClearSources(); status.Text = "This output is disconnected. The account remains available in Accounts."; return Task.FromResult(0); }, true);
    }
    protected override IAuthTokenProvider CreateAuthTokenProvider() => new XLiveAuthTokenProvider();

    /// <summary>
    /// Records the new account id for the caller and reports success when it is non-empty.
    /// </summary>
    public override bool TryAuthorizeForAccounts(IWin32Window? owner) {
        LastAuthorizedCentralAccountId = AuthorizeCentral(owner);
        return !string.IsNullOrEmpty(LastAuthorizedCentralAccountId);
    }

    /// <summary>
    /// Runs the external sign-in in a modal browser dialog, stores the resulting account centrally,
    /// and returns its user id. It returns null on refusal, cancellation or failure.
    /// </summary>
    private string? AuthorizeCentral(IWin32Window? owner) {
        if (Host is not IAuthAccountHost centralAccounts || Host is not IAuthAccountRefreshHost) {
            MessageBox.Show(owner, "X Live requires a newer Broadcaster build with central authentication.", "X Live");
            return null;
        }
        // Sets the flag to 1 only if it was 0. A concurrent caller sees 1, gets a message and
        // returns null. The flag is reset in the outer finally.
        if (Interlocked.CompareExchange(ref authorizing, 1, 0) != 0) {
            MessageBox.Show(owner, "An X Live sign-in is already open. Complete or cancel it first.", "X Live");
            return null;
        }
        string? result = null, notification = null;
        try {
            {
                // Linked to the form lifetime, so closing the properties form also aborts sign-in.
                // A three-minute timeout is added below.
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                using var authApi = new XApi();
                using var dialog = new CefForm { Text = "Sign in to X Live", FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
                dialog.SetInitSize(null, null, ClientWidth: 694, ClientHeight: 464);
                bool finished = false;
                // While the flow is unfinished, a close request cancels the token instead of
                // closing. The Shown handler's finally then sets finished and closes, so the
                // dialog closes only after the async work has unwound.
                dialog.FormClosing += (s, e) => { if (!finished) { e.Cancel = true; cancel.Cancel(); } };
                cancel.CancelAfter(TimeSpan.FromMinutes(3));
                // Starts the flow once the modal loop is running. ShowDialog below blocks until
                // the finally closes the dialog.
                dialog.Shown += async (s, e) => {
                    XLiveAuthorizationCode? grant = null;
                    try {
                        grant = await XLiveExternalAuth.AuthorizeAsync(dialog, cancel.Token);
                        await authApi.Exchange(grant, cancel.Token);
                        var account = authApi.Session!;
                        cancel.Token.ThrowIfCancellationRequested();
                        // A false result from storing is turned into an InvalidOperationException,
                        // so its text reaches the user through the catch below.
                        if (!centralAccounts.StoreAuthAccountDetails(CentralAccountSession.Service, account.UserId,
                            account.Username, account.DisplayName, account.AccessToken, account.RefreshToken,
                            null, false, DateTime.UtcNow, account.ExpiresUtc,
                            string.Join(" ", account.Scopes))) {
                            throw new InvalidOperationException("The X Live account could not be saved. Please try again.");
                        }
                        result = account.UserId;
                        // An account that cannot stream is still stored and returned. The user
                        // only gets a warning.
                        if (!account.CanStream) notification = account.StreamingUnavailable;
                    } catch (OperationCanceledException) {
                    } catch (InvalidOperationException ex) {
                        notification = ex.Message;
                    } catch {
                        notification = "X Live sign-in failed. Check your connection and try again.";
                    } finally {
                        grant?.Clear();
                        // The temporary API instance only carries the newly-created
                        // access token long enough to store it; never retain it here.
                        authApi.Session = null;
                        finished = true; dialog.Close();
                    }
                };
                dialog.MakeSimpleInstance("externalBrowserLoginLoader.html", "X Live");
                if (owner == null) dialog.ShowDialog(); else dialog.ShowDialog(owner);
            }
            // The warning is shown after the dialog and temporary API are disposed, but while the
            // authorizing flag is still held.
            if (notification != null) frmMessageBox.Show(owner, notification, "X Live",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally {
            Interlocked.Exchange(ref authorizing, 0);
        }
        return result;
    }

    /// <summary>
    /// Resets the selection, the list and both flags, leaving the combo with only the placeholder.
    /// </summary>
    private void ClearSources() {
        selectedSourceId = selectedSourceName = selectedSourceUserId = null;
        sourceRefreshRequired = false; sourceSelectionError = null;
        sourceChoices.Clear(); sourceListLoaded = false;
        RebuildSources();
    }

    /// <summary>
    /// Index 0 is always the placeholder. A saved id not in the list gets its own row, flagged
    /// unavailable only once the server list is loaded. For example, saved id a with loaded ids b
    /// and c gives: placeholder, b, c, then an unavailable a row, which is selected. A selection
    /// error adds an unavailable row and selects it.
    /// </summary>
    private void RebuildSources() {
        sourceUiUpdating = true;
        try {
            source.Items.Clear(); source.Items.Add(new SourceItem(null));
            SourceItem? selected = null;
            foreach (var item in sourceChoices) {
                var wrapped = new SourceItem(item);
                source.Items.Add(wrapped);
                // Refreshes the remembered name from the server's current name.
                if (item.Id == selectedSourceId) { selected = wrapped; selectedSourceName = item.Name; }
            }
            if (selected == null && selectedSourceId != null) {
                selected = new SourceItem(new SourceChoice(selectedSourceId, selectedSourceName, null), sourceListLoaded);
                source.Items.Add(selected);
            }
            if (sourceSelectionError != null) { var faulted = new SourceItem(null, true); source.Items.Add(faulted); selected = faulted; }
            source.SelectedItem = selected ?? source.Items[0];
        } finally { sourceUiUpdating = false; }
    }

    /// <summary>
    /// Captures the user before the awaits. If the bound session changed during them, the results
    /// belong to another account, so the sources are cleared and Run shows the error.
    /// </summary>
    private async Task RefreshSources() {
        string? userId = api.Session?.UserId;
        await api.CheckStreamingEligibility(lifetime.Token);
        var choices = await api.ListSources(lifetime.Token);
        lifetime.Token.ThrowIfCancellationRequested();
        if (api.Session?.UserId != userId) { ClearSources(); throw new InvalidOperationException("The X account changed. Refresh the source list again."); }
        // If the account changed after a source was selected, the selection has no meaning for this account.
        if (selectedSourceUserId != null && selectedSourceUserId != userId) ClearSources();
        // A successful load confirms the server state, so it also clears any pending unconfirmed
        // create or delete.
        sourceChoices.Clear(); sourceChoices.AddRange(choices); sourceListLoaded = true; sourceRefreshRequired = false;
        RebuildSources();
        status.Text = sourceSelectionError ?? (choices.Count == 0 ? "No sources found. Click Create to add a source." : "Ready to stream. Choose a source and save with OK.");
    }

    /// <summary>
    /// Loads a region recommendation, asks the user for a name and region, creates the source on
    /// the service, and selects it locally.
    /// </summary>
    private async Task CreateSource() {
        await api.CheckStreamingEligibility(lifetime.Token);
        status.Text = "Loading source regions...";
        // A copy, so appending a recommended region leaves RegionChoice.Choices unchanged.
        var regions = new List<RegionChoice>(RegionChoice.Choices);
        string? recommended = null;
        try { recommended = await api.GetRecommendedRegion(lifetime.Token); }
        // A failed recommendation must not block source setup; leave no region preselected.
        catch (Exception ex) when (!lifetime.IsCancellationRequested &&
            (ex is InvalidOperationException or HttpRequestException or OperationCanceledException or JsonException)) { }
        // An id the fixed list does not know is appended with a label. For example, the id r1
        // becomes "r1 (recommended)".
        if (recommended != null && !regions.Any(r => r.Id == recommended)) regions.Add(new RegionChoice(recommended, recommended + " (recommended)"));
        lifetime.Token.ThrowIfCancellationRequested();
        using var dialog = new CreateSourceDialog(regions, recommended);
        if (dialog.ShowDialog(this) != DialogResult.OK) { status.Text = "Source creation cancelled."; return; }
        lifetime.Token.ThrowIfCancellationRequested();
        // Set before the request, so an escaping exception leaves Create and Delete disabled until
        // sources are refreshed.
        status.Text = "Creating source..."; sourceRefreshRequired = true;
        SourceChoice created;
        try { created = await api.CreateSource(dialog.SourceName!, dialog.RegionId, lifetime.Token); }
        // A dropped request may already have created the source. Do not expose
        // the high-level cancellation message, which does not say what happened.
        catch (Exception ex) when (!lifetime.IsCancellationRequested && (ex is InvalidOperationException or HttpRequestException
            or OperationCanceledException or JsonException)) {
            throw new InvalidOperationException("Source creation was not confirmed. Refresh sources to check the result before trying again. " + ex.Message);
        }
        selectedSourceId = created.Id; selectedSourceName = created.Name; selectedSourceUserId = api.Session!.UserId; sourceSelectionError = null;
        // Removing any row with the same id first keeps the list free of duplicates.
        sourceChoices.RemoveAll(item => item.Id == created.Id); sourceChoices.Add(created);
        sourceListLoaded = true; sourceRefreshRequired = false; RebuildSources();
        status.Text = "Source created on X and selected. Save with OK to use it for this output.";
    }

    /// <summary>
    /// Edits a copy seeded from the loaded settings or new defaults. The field is replaced only on
    /// success, and it reaches the channel only when SaveMetadata serializes it on OK.
    /// </summary>
    private void EditStreamInfo() {
        if (busy) return;
        InitializeAccount();
        if (StreamInfoDialog.TryEdit(Host, this, streamInfo ?? new BroadcastSettings(), false, () => resourcesDisposed, out var edited)) {
            streamInfo = edited; streamInfoError = null;
            status.Text = "Stream information updated. Save Properties with OK to keep these settings.";
        }
    }

    private async Task DeleteSource() {
        // Copies the id first, so a selection change during the await cannot redirect the delete.
        string? id = selectedSourceId;
        if (string.IsNullOrEmpty(id)) return;
        string name = selectedSourceName ?? "this source";
        // The default button is No, so pressing Enter does not delete.
        DialogResult confirmation = frmMessageBox.Show(this,
            "Delete the source \"" + name + "\" from X? Other outputs using it will no longer be able to stream.",
            "Delete X Live source", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (confirmation != DialogResult.Yes) { status.Text = "Source deletion cancelled."; return; }
        lifetime.Token.ThrowIfCancellationRequested();
        status.Text = "Checking and deleting source..."; sourceRefreshRequired = true;
        try { await api.DeleteSource(id!, lifetime.Token); }
        // A timeout can occur after X applied the delete. Force a list refresh
        // and report the uncertainty instead of the misleading high-level
        // "source deletion cancelled" message.
        catch (Exception ex) when (!lifetime.IsCancellationRequested &&
            (ex is InvalidOperationException or HttpRequestException or OperationCanceledException)) {
            throw new InvalidOperationException("Source deletion was not confirmed. Refresh sources before trying again. " + ex.Message);
        }
        // Removes the row locally only after the service confirmed the delete. A refresh is not
        // needed.
        sourceChoices.RemoveAll(item => item.Id == id);
        selectedSourceId = selectedSourceName = selectedSourceUserId = null;
        sourceRefreshRequired = false; sourceSelectionError = null;
        RebuildSources(); status.Text = "Source deleted from X. Create or select another source before streaming.";
    }
    /// <summary>
    /// Applies the shared dark button style used by every panel button.
    /// </summary>
    private static void ConfigureButton(Button button, string text) {
        button.Text = text; button.AutoSize = true; button.Padding = new Padding(3, 2, 3, 2);
        button.BackColor = Color.FromArgb(60, 60, 60); button.ForeColor = Color.White; button.UseVisualStyleBackColor = false;
        button.Margin = new Padding(0, 0, 5, 4);
    }

    protected override void OnLoad(EventArgs e) {
        // Inherit the normal Broadcaster dimension and bitrate controls.
        HideFramerateSetting = false; HideResolutionSetting = false; base.OnLoad(e);
        nativeUiLoaded = true;
        grpChannelCustom.Visible = false; grpChannel.Visible = true; lnkSignUpHere.Visible = false; pnlBwTest.Visible = false;
        // Re-hides the inherited group children after the base load, keeping only the custom panel
        // shown.
        foreach (Control control in grpChannel.Controls) if (control != content) control.Visible = false;
        content.Visible = true; content.BringToFront();
        LayoutNativeSections();
        InitializeAccount(); UpdateUi();
    }
    /// <summary>
    /// Refreshes sources once the form is visible if an account is already bound. Errors are
    /// reported through Run's status handling.
    /// </summary>
    protected override async void OnShown(EventArgs e) { base.OnShown(e); if (!resourcesDisposed && api.Session != null) await Run(RefreshSources); }
    // We own the inherited visible Stream Account group and deliberately hide the
    // input field below. Prevent ChannelPropsForm1.RequiresLogin's setter from
    // moving the output-dimension controls into that account group.
    protected override bool SkipRepositionForRequiresLoginProperty => true;
    /// <summary>
    /// Only H.264 encoder keys are offered in the video codec list.
    /// </summary>
    protected override bool OnBeforeAddEachVideoCodec(string key, string value) => EncoderPolicy.IsH264(key);
    /// <summary>
    /// Setters ignore assignments, so these bitrates stay fixed at 12000 and 9000.
    /// </summary>
    protected override int DefaultMaxBitrate { get => 12000; set { } }
    protected override int DefaultHighestBitrate { get => 9000; set { } }
    protected override bool UseKbitAudioRate => true;
    protected override void OnVideoEncodingConfigBeforeShowDialog(VideoEncodingConfig dialog) {
        base.OnVideoEncodingConfigBeforeShowDialog(dialog);
        // Disables the free-form extra encoder options in the encoding dialog.
        dialog.txtExtra.Enabled = false;
    }
    /// <summary>
    /// Temporarily swaps in a clone with zero size or null frame rate when the policy says the
    /// output follows the mixer, so the base UI shows the follow state. The finally restores the
    /// original, so stored values are untouched.
    /// </summary>
    protected override void SetChannelToUi() {
        fetchChannels = false;
        var original = Channel;
        Channel = original.Clone();
        try {
            if (EncoderPolicy.FollowsResolution(original)) { Channel.VideoWidth = Channel.VideoHeight = 0; Channel.DontUseDefaultMixerResolution = false; }
            if (EncoderPolicy.FollowsFrameRate(original)) { Channel.Framerate = Channel.Frametime = null; Channel.DontUseDefaultMixerFPS = false; _framerate = null; }
            base.SetChannelToUi();
        } finally { Channel = original; }
        // Broadcaster stores service audio in bits per second; the native dropdown
        // uses 64, 96, and 128 Kbps entries.
        if (double.TryParse(Channel.ABitRate, NumberStyles.Float, CultureInfo.InvariantCulture, out var audioBps)) {
            // For example, 128000 becomes 128 and selects the "128" entry. 96500 becomes 96.5 in
            // the current culture, matches no entry, and leaves the dropdown as the base set it.
            string value = (audioBps / 1000).ToString("0.###", CultureInfo.CurrentCulture);
            if (cboAudioBitrate.Items.Contains(value)) cboAudioBitrate.SelectedItem = value;
        }
        // fetchChannels is cleared again after base.SetChannelToUi, and the account is loaded from
        // the channel if that has not happened yet.
        fetchChannels = false; InitializeAccount();
    }
    /// <summary>
    /// Keeps the channel name across the base save, then writes the X Live metadata.
    /// </summary>
    protected override void SetChannelFromUi() { var name = Channel.Name; base.SetChannelFromUi(); Channel.Name = name; SaveMetadata(); }
    protected override void OnAfterPositionVesTable() {
        base.OnAfterPositionVesTable();
        // Re-runs the custom layout whenever the base repositions its table, but only after OnLoad
        // has built the native UI.
        if (nativeUiLoaded) LayoutNativeSections();
    }
    /// <summary>
    /// Stacks the groups top to bottom with gap = max(6, Font.Height / 2). A font height of 15
    /// gives 7. The channel group height is the inset panel's preferred height plus one font height
    /// for the caption. The form then grows or shrinks so the buttons end two gaps above the client
    /// bottom.
    /// </summary>
    private void LayoutNativeSections() {
        if (layingOut) return;
        layingOut = true;
        try {
            int gap = Math.Max(6, Font.Height / 2);
            int width = grpVideoEncoding.Width - 12;
            status.MaximumSize = new Size(width, 0);
            // content's only child is the table panel added in BuildUi.
            var inset = content.Controls[0];
            inset.Width = width; inset.PerformLayout();
            int height = inset.GetPreferredSize(new Size(width, 0)).Height + Font.Height + gap;
            grpChannel.SetBounds(grpVideoEncoding.Left, gap, grpVideoEncoding.Width, height);
            grpVideoEncoding.Top = grpChannel.Bottom + gap;
            grpAudioEncoding.Top = grpVideoEncoding.Bottom + gap;
            grpNetworkConnection.Top = grpAudioEncoding.Bottom + gap;
            chkRecordStream.Top = grpNetworkConnection.Bottom + gap;
            flpMultitrack.Top = chkRecordStream.Bottom + gap;
            flpStreamDelay.Top = flpMultitrack.Bottom + gap;
            lblVersion.Visible = false;
            btnOK.Top = btnCancel.Top = btnDeleteChannel.Top = flpStreamDelay.Bottom + gap;
            pnlMainBorder.SetBounds(grpChannel.Left - 3, grpChannel.Top - 3,
                grpChannel.Width + 6, grpNetworkConnection.Bottom - grpChannel.Top + 6);
            int minClient = btnOK.Bottom + gap * 2;
            Height += minClient - ClientRectangle.Height;
            grpChannelCustom.Visible = false; lnkSignUpHere.Visible = false;
        } finally { layingOut = false; }
    }
    /// <summary>
    /// Runs once per form. It restores the account reference, user, source selection and stream
    /// info from the channel and reports the first load error in the status.
    /// </summary>
    private void InitializeAccount() {
        if (initialized) return;
        initialized = true;
        string? reference = Channel.GetRtmpConfig(AccountKey);
        // Only a GUID in N format is accepted. A missing or malformed value gives this output a
        // fresh reference, which names its lock file and default channel name.
        if (!Guid.TryParseExact(reference, "N", out _)) reference = Guid.NewGuid().ToString("N");
        api.AccountReference = reference;
        selectedUserId = Channel.GetRtmpConfig("xlive_user_id");
        // A bind failure leaves the session unbound and records an error instead of throwing from
        // load.
        try { api.Bind(Host, selectedUserId); }
        catch { loadError = "The saved X Live account is unavailable. Select or authorize an account again."; }
        try {
            var selection = SourceSelection.Decode(Channel.GetRtmpConfig(SourceSelectionKey));
            // A saved selection is kept when no session is bound or when it belongs to the bound
            // user. Otherwise it is dropped.
            if (selection != null && (api.Session == null || selection.UserId == api.Session.UserId)) {
                selectedSourceId = selection.Id; selectedSourceName = selection.Name; selectedSourceUserId = selection.UserId;
            }
        } catch (InvalidOperationException ex) { sourceSelectionError = ex.Message; }
        // Fills the combo so the restored selection or selection error shows at once.
        RebuildSources();
        try { streamInfo = BroadcastSettings.Load(Channel); streamInfo.Validate(); }
        catch (InvalidOperationException ex) { streamInfo = null; streamInfoError = ex.Message; }
        status.Text = loadError ?? sourceSelectionError ?? streamInfoError ?? "Ready to connect or check your account.";
    }
    /// <summary>
    /// Runs one UI action at a time. Clicks made while busy are silently dropped. Exceptions become
    /// status text: cancellation, an InvalidOperationException's own message, or a generic failure.
    /// </summary>
    private async Task Run(Func<Task> action, bool changesAccount = false) {
        if (busy) return;
        InitializeAccount();
        FileStream? accountLock = null;
        string? lockPath = null;
        if (changesAccount) {
            try {
                lockPath = OutputStorage.PathFor(api.AccountReference) + ".lock";
                Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
                // FileShare.None makes the open fail while any other handle holds the lock, and
                // the action is then refused. The lock is held until the action finishes.
                accountLock = new FileStream(lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                lockPath = null; // the FileStream now owns this lock; closing releases it.
            } catch {
                status.Text = "Stop this X Live output before changing its account or sources.";
                return;
            }
        }
        busy = true; status.Text = "Working... If signing in, complete authorization in your browser."; UpdateUi();
        try {
            await action();
        } catch (OperationCanceledException) {
            // The form may be disposed during the await, so controls are touched only while it is
            // not disposed.
            if (!IsDisposed) status.Text = "Operation cancelled or timed out. Please try again.";
        } catch (InvalidOperationException ex) {
            if (!IsDisposed) status.Text = ex.Message;
        } catch {
            if (!IsDisposed) status.Text = "The operation failed. Check your connection and try again. No broadcast was started.";
        } finally {
            accountLock?.Dispose();
            busy = false;
            if (!IsDisposed) UpdateUi();
        }
    }
    /// <summary>
    /// Derives enabled states from busy, the session, streaming state and the pending flag. Delete
    /// also needs a loaded list, an available row and Active == false. A null Active, meaning the
    /// status is unknown, keeps Delete disabled, and the tooltip suggests refreshing.
    /// </summary>
    private void UpdateUi() {
        account.Text = api.Session == null ? "Not connected" : "Connected as @" + api.Session.Username;
        connect.Enabled = !busy; connect.Text = "Select X Live account"; refresh.Enabled = refreshSourcesButton.Enabled = !busy && api.Session != null;
        disconnect.Enabled = !busy && !string.IsNullOrEmpty(selectedUserId);
        bool streamActive = Host != null && Channel != null && !string.IsNullOrEmpty(Channel.Name) && Host.IsStreaming(Channel.Name);
        streamInfoButton.Enabled = !busy && api.Session != null && api.Session.CanStream;
        source.Enabled = streamInfoButton.Enabled;
        createSource.Enabled = source.Enabled && !streamActive && !sourceRefreshRequired;
        var item = source.SelectedItem as SourceItem;
        deleteSource.Enabled = !busy && api.Session != null && !streamActive && !sourceRefreshRequired
            && sourceListLoaded && item?.Choice != null && !item.Unavailable && item.Choice.Active == false;
        sourceTips.SetToolTip(createSource, sourceRefreshRequired ? "Refresh sources to check the previous request's result."
            : streamActive ? "Stop this output before creating a source." : "Create a source with a name and ingest region.");
        sourceTips.SetToolTip(deleteSource, streamActive ? "Stop this output before deleting its source."
            : item?.Choice?.Active == true ? "Stop the encoder using this source before deleting it."
            : "Delete the selected inactive source from X. Refresh sources if its status is unknown.");
        // An account that cannot stream overrides the status with the service's reason whenever no
        // work is running.
        if (api.Session != null && !api.Session.CanStream && !busy)
            status.Text = api.Session.StreamingUnavailable;
        btnOK.Enabled = !busy; if (nativeUiLoaded) LayoutNativeSections();
    }
    /// <summary>
    /// Writes account, source and stream info into the channel. An unnamed output is named "XLive -
    /// " plus its account reference, so it is unique per output.
    /// </summary>
    private void SaveMetadata() {
        InitializeAccount();
        Channel.ServiceName = ServiceName;
        // Give an unnamed output an account/output-scoped label.
        if (string.IsNullOrWhiteSpace(Channel.Name)) Channel.Name = ServiceName + " - " + api.AccountReference;
        Channel.PluginVersion = FileVersion;
        Channel.DisplayName = api.Session == null ? "X Live" : "X Live - @" + api.Session.Username;
        Channel.Username = api.Session == null ? string.Empty : api.Session.Username;
        Channel.StreamChannel = api.Session == null ? "Not connected" : api.Session.Username;
        Channel.SetRtmpConfig(AccountKey, api.AccountReference);
        Channel.SetRtmpConfig("xlive_user_id", selectedUserId ?? string.Empty);
        // Requires loaded stream info. ValidateAndSave returns before saving when it is null.
        Channel.StreamInfo = streamInfo!.Serialize();
        // Passing null clears the xlive_title config key.
        Channel.SetRtmpConfig("xlive_title", null);
        // No selection is stored as an empty string, which InitializeAccount then reads as having
        // no saved source.
        Channel.SetRtmpConfig(SourceSelectionKey, selectedSourceId == null ? string.Empty : SourceSelection.Encode(selectedSourceUserId, selectedSourceId, selectedSourceName));
        // Clears all stored ingest endpoint fields on the channel.
        Channel.PreferredRtmpUrl = Channel.StreamName = Channel.RtmpUrl = string.Empty;
    }
    /// <summary>
    /// Refuses during a bandwidth test or pending work. It then drops an account that central
    /// storage no longer has and blocks on selection or stream-info errors. After saving, it caps
    /// the encoder to the mixer and validates it. Any failure puts the backup clone back and shows
    /// the reason.
    /// </summary>
    public override bool ValidateAndSave(bool isBwTesting, bool isClosing = false) {
        if (isBwTesting || busy) return false; InitializeAccount();
        if (api.Central != null) {
            // Read throwing InvalidOperationException is treated as the account being gone, so the
            // output is unbound.
            try { api.Central.Read(); }
            catch (InvalidOperationException) {
                selectedUserId = null;
                api.Bind(Host, null);
                ClearSources();
            }
        }
        if (api.Session == null) {
            selectedUserId = null;
            ClearSources();
        }
        if (sourceSelectionError != null) { status.Text = sourceSelectionError; return false; }
        if (streamInfo == null) { status.Text = streamInfoError; return false; }
        if (api.Session != null && selectedSourceUserId != null && selectedSourceUserId != api.Session.UserId) ClearSources();
        var backup = Channel.Clone();
        if (nativeUiLoaded) Save(false); else SaveMetadata();
        // A cleared DontUseDefaultMixer flag means the output follows the mixer. Without the
        // native UI, the stored policy decides instead.
        bool followResolution = !Channel.DontUseDefaultMixerResolution || !nativeUiLoaded && EncoderPolicy.FollowsResolution(Channel);
        bool followFps = !Channel.DontUseDefaultMixerFPS || !nativeUiLoaded && EncoderPolicy.FollowsFrameRate(Channel);
        int mixerWidth = 0, mixerHeight = 0; double mixerFps = 0;
        if (Host != null) {
            // Expects "width,height". Any other shape leaves both at 0, and unparsable numbers are
            // also 0.
            var mixer = (Host.GetProperty("resolution") ?? "").Split(',');
            if (mixer.Length == 2) { int.TryParse(mixer[0], out mixerWidth); int.TryParse(mixer[1], out mixerHeight); }
            double.TryParse(Host.GetProperty("framerate"), NumberStyles.Float, CultureInfo.InvariantCulture, out mixerFps);
        }
        string? capError = EncoderPolicy.ApplyOutputCap(Channel, mixerWidth, mixerHeight, mixerFps, followResolution, followFps);
        if (capError != null) { Channel = backup; status.Text = capError; return false; }
        string? issue = EncoderPolicy.Validate(Channel, mixerWidth, mixerHeight, mixerFps);
        if (issue != null) { Channel = backup; status.Text = issue; return false; }
        EncoderPolicy.SetFollowIntent(Channel, followResolution, followFps);
        return true;
    }
    /// <summary>
    /// Cancels pending work before the base close handling, so pending awaits stop.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { lifetime.Cancel(); base.OnFormClosed(e); }
    protected override void Dispose(bool disposing) {
        // resourcesDisposed makes cleanup run once. StreamInfoDialog also polls it through the
        // callback passed in EditStreamInfo.
        if (disposing && !resourcesDisposed) {
            resourcesDisposed = true; sourceTips.Dispose();
            ((Auth)StreamAuth).Dispose();
            lifetime.Cancel(); api.Dispose(); lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Monitoring is delegated to the Auth instance created in the constructor.
    /// </summary>
    public override IStreamStat? CreateStreamMonitor(string channelName) => ((Auth)StreamAuth).Monitor;
    /// <summary>
    /// Combo box row. A null choice is the placeholder, or the error row when unavailable. A
    /// non-null choice marked unavailable is a saved source that the loaded list lacks.
    /// </summary>
    private sealed class SourceItem {
        internal readonly SourceChoice? Choice;
        internal readonly bool Unavailable;
        internal SourceItem(SourceChoice? choice, bool unavailable = false) { Choice = choice; Unavailable = unavailable; }
        public override string ToString() => Choice == null
            ? (Unavailable ? "Unavailable source" : "Select a source")
            : Choice.DisplayName + (Unavailable ? " (unavailable)" : "");
    }
}
