namespace Vimeo
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using BriviRa.Xsplit.AddinFramework;
    using XSplit.ControlLibrary;
    using Utils = BriviRa.Xsplit.AddinFramework.Utils;

    /// <summary>
    /// The Vimeo output's settings form: sign-in and sign-out, and the owner (the account or one
    /// of its teams) whose live events the output streams to.
    /// </summary>
    public class Props : ChannelPropsForm1
    {
        public static string ServiceName = "Vimeo";
        public static string MenuName = "Vimeo";
        public static Bitmap ServiceIcon = new Bitmap(16, 16);

        private readonly Label lblAccount = new Label();
        private readonly Button btnAuthorize = new Button();
        private readonly ComboBox cboOwner = new ComboBox();
        private readonly Button btnOK = new Button();
        private readonly Button btnCancel = new Button();
        private Dictionary<string, string> owners = new Dictionary<string, string>();

        internal Auth Auth => (Auth)this.StreamAuth;

        public Props()
        {
            this.StreamAuth = new Auth(this);
            this.ChannelDefaults2 = new Channel()
            {
                ServiceName = ServiceName,
                Name = ServiceName,
                DisplayName = ServiceName,
                ServiceType = "rtmp",
                VCodec = "libx264ext",
                ACodec = "libw7aac",
                AudioFormat = "17",
                ABitRate = "128000",
                MaxBitrate = "4000k",
                BufferSize = "4000k",
                CBR = "2",
                KeyInt = "2",
                Preset = "veryfast",
                RtmpUrl = "",
                StreamName = "",
                VideoWidth = 1280,
                VideoHeight = 720,
                Framerate = "30",
                Frametime = "333333",
            };
            this.Channel = this.ChannelDefaults2.Clone();
            this.buildUi();
        }

        public Props(ChannelPropsArgs args)
            : this()
        {
            if (args == null)
                return;
            this.Host = args.AddinHost;
            if (args.Channel != null)
                this.Channel = args.Channel;
            this.loadAccount(args.ShowWizardOnLoad);
        }

        private void buildUi()
        {
            this.Text = ServiceName;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = this.MaximizeBox = false;
            this.ClientSize = new Size(420, 132);
            this.lblAccount.Bounds = new Rectangle(12, 16, 300, 20);
            this.btnAuthorize.Bounds = new Rectangle(318, 12, 90, 26);
            this.btnAuthorize.Click += (s, e) => this.toggleAuthorization();
            this.Controls.Add(new Label() { Text = this.GetLocalizedText("lblOwner", "Stream as"), Bounds = new Rectangle(12, 55, 100, 20) });
            this.cboOwner.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboOwner.Bounds = new Rectangle(118, 52, 290, 22);
            this.cboOwner.SelectedIndexChanged += (s, e) => this.ownerChosen();
            this.btnOK.Text = this.GetLocalizedText("btnOK", "OK");
            this.btnOK.Bounds = new Rectangle(252, 94, 75, 26);
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnCancel.Text = this.GetLocalizedText("btnCancel", "Cancel");
            this.btnCancel.Bounds = new Rectangle(333, 94, 75, 26);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.Controls.AddRange(new Control[] { this.lblAccount, this.btnAuthorize, this.cboOwner, this.btnOK, this.btnCancel });
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.showAccount();
        }

        private void loadAccount(bool isAdding)
        {
            try
            {
                this.Auth.LoadTokenAsync(isAdding).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Utils.LogException(ex, "Error in loading the account.");
            }
            this.showAccount();
        }

        /// <summary>
        /// The account line, the sign-in button and the owner choice: the teams of the account
        /// (name and role), its own team first.
        /// </summary>
        private void showAccount()
        {
            bool signedIn = this.Auth.HasAccessToken && !string.IsNullOrEmpty(this.Auth.Username);
            this.lblAccount.Text = signedIn ? string.Format(this.GetLocalizedText("lblSignedInAs", "Signed in as {0}"), this.Auth.Username) : this.GetLocalizedText("lblNotSignedIn", "Not signed in");
            this.btnAuthorize.Text = signedIn ? this.GetLocalizedText("lblDeauthorize", "Sign out") : this.GetLocalizedText("lblAuthorize", "Sign in");
            this.owners = new Dictionary<string, string>();
            if (signedIn)
            {
                foreach (var ch in this.Auth.GetChannels())
                    this.owners[ch.Key] = ch.Value;
            }
            this.cboOwner.Items.Clear();
            this.cboOwner.Items.AddRange(this.owners.Keys.ToArray());
            this.cboOwner.Enabled = signedIn;
            if (signedIn)
                this.cboOwner.SelectedItem = this.owners.ContainsKey(this.Channel.StreamChannel ?? "") ? this.Channel.StreamChannel : this.owners.Keys.FirstOrDefault();
        }

        /// <summary>
        /// The owner choices as shown, name to owner id.
        /// </summary>
        internal IReadOnlyDictionary<string, string> Owners => this.owners;

        internal string OwnerChoice
        {
            get => this.cboOwner.SelectedItem as string;
            set => this.cboOwner.SelectedItem = value;
        }

        private void ownerChosen()
        {
            if (!(this.cboOwner.SelectedItem is string name))
                return;
            this.Channel.StreamChannel = name;
            this.Auth.SaveOwnerId(this.Channel, this.owners[name]);
        }

        private void toggleAuthorization()
        {
            if (this.Auth.HasAccessToken)
                this.SignOut();
            else
                this.SignIn();
        }

        internal bool SignIn()
        {
            bool ok = this.Auth.Authorize();
            this.showAccount();
            return ok;
        }

        internal void SignOut()
        {
            this.Auth.Deauthorize();
            this.Auth.SaveOwnerId(this.Channel, null);
            this.Channel.StreamChannel = null;
            this.showAccount();
        }

        internal void ShowError(string message)
        {
            frmMessageBox.Show(this.Visible ? this : null, message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Account data kept across outputs and restarts: one small file per profile in the
        /// user's application data.
        /// </summary>
        internal string ProfileId2 => "default";

        private static string profileFile(string profileId) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BroadcastOutputs", $"vimeo-{profileId}.json");

        private static Dictionary<string, object> loadProfile(string profileId)
        {
            var file = profileFile(profileId);
            return File.Exists(file) ? Utils.FromJson<Dictionary<string, object>>(File.ReadAllText(file)) ?? new Dictionary<string, object>() : new Dictionary<string, object>();
        }

        internal T GetProfileData<T>(string profileId, string name)
        {
            if (!loadProfile(profileId).TryGetValue(name, out object value) || value == null)
                return default;
            return value is T t ? t : (T)Convert.ChangeType(value, typeof(T));
        }

        internal void SetProfileData(string profileId, string name, object value)
        {
            var data = loadProfile(profileId);
            data[name] = value;
            var file = profileFile(profileId);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, Utils.ToJson(data));
        }

        /// <summary>
        /// A bandwidth test's throwaway event is deleted when the host is done with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Auth.DeleteBwTestEvent();
                }
                catch (Exception ex)
                {
                    Utils.LogException(ex, "Error in deleting the bandwidth test event.");
                }
            }
            base.Dispose(disposing);
        }
    }
}
