namespace Vimeo
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using BriviRa.Xsplit.AddinFramework;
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

        private readonly Button btnAuthorize = new Button();
        private Dictionary<string, string> owners = new Dictionary<string, string>();
        private bool signedIn;

        public override Guid _serviceId => new Guid("6C1D5E0A-3F7B-4C52-9E1A-56A0D8B4F2C7");

        internal Auth Auth => (Auth)this.StreamAuth;

        public Props(ChannelPropsArgs args)
        {
            this._serviceName = ServiceName;
            this.Host = args?.AddinHost;
            this.isAdding = args?.ShowWizardOnLoad ?? false;
            this.ChannelDefaults2 = new Channel()
            {
                ServiceName = ServiceName,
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
                DontUseDefaultMixerResolution = true,
                Framerate = "30",
                Frametime = "333333",
                DontUseDefaultMixerFPS = true,
            };
            this.StreamAuth = new Auth(this);
            this.Channel = args?.Channel ?? this.ChannelDefaults2.Clone();
            this.RequiresLogin = true;
            this.FetchChannelsOnUsernameInput = false;
            this.buildUi();
            this.loadAccount(this.isAdding);
        }

        /// <summary>
        /// The account group: the signed-in account (read only) with the sign-in button, and the
        /// owner choice in the channel row. There is no password and no server choice.
        /// </summary>
        private void buildUi()
        {
            this.Text = MenuName;
            this.lblLiveUsername.Text = this.GetLocalizedText("lblAccount", "Account:");
            this.txtUsername.ReadOnly = true;
            this.txtUsername.Width -= 96;
            this.btnAuthorize.SetBounds(this.txtUsername.Right + 6, this.txtUsername.Top - 1, 90, this.txtUsername.Height + 2);
            this.btnAuthorize.Click += (s, e) => this.toggleAuthorization();
            this.grpChannel.Controls.Add(this.btnAuthorize);
            this.lblLivePassword.Visible = this.txtPassword.Visible = false;
            this.lblIngest.Visible = this.cboIngest.Visible = false;
            this.lblStreamChannel.Text = this.GetLocalizedText("lblOwner", "Stream as:");
            this.cboStreamChannel.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboStreamChannel.SelectedIndexChanged += (s, e) => this.ownerChosen();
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

        protected override void SetChannelToUi()
        {
            base.SetChannelToUi();
            this.showAccount();
        }

        protected override void FetchChannels2()
        {
        }

        /// <summary>
        /// The account line, the sign-in button and the owner choice: the teams of the account
        /// (name and role), its own team first.
        /// </summary>
        private void showAccount()
        {
            this.signedIn = this.Auth.HasAccessToken && !string.IsNullOrEmpty(this.Auth.Username);
            this.txtUsername.Text = signedIn ? this.Auth.Username : this.GetLocalizedText("lblNotSignedIn", "Not signed in");
            this.btnAuthorize.Text = signedIn ? this.GetLocalizedText("lblDeauthorize", "Sign out") : this.GetLocalizedText("lblAuthorize", "Sign in");
            var channelOwner = this.Channel?.StreamChannel;
            this.owners = signedIn ? this.Auth.GetChannels() : new Dictionary<string, string>();
            this.cboStreamChannel.Items.Clear();
            this.cboStreamChannel.Items.AddRange(this.owners.Keys.ToArray());
            this.cboStreamChannel.Enabled = signedIn;
            if (signedIn)
                this.cboStreamChannel.SelectedItem = this.owners.ContainsKey(channelOwner ?? "") ? channelOwner : this.owners.Keys.FirstOrDefault();
        }

        internal string OwnerChoice => this.cboStreamChannel.SelectedItem as string;

        private void ownerChosen()
        {
            if (!(this.cboStreamChannel.SelectedItem is string name))
                return;
            this.Channel.StreamChannel = name;
            this.Auth.SaveOwnerId(this.Channel, this.owners[name]);
        }

        /// <summary>
        /// Acts on what the form shows: a token left by another form without its account signs in.
        /// </summary>
        private void toggleAuthorization()
        {
            if (this.signedIn)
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

        /// <summary>
        /// The output streams through the signed-in account; there is no password to ask for.
        /// </summary>
        protected override bool OnBeforeValidate()
        {
            if (this.Auth.HasAccessToken && !string.IsNullOrEmpty(this.OwnerChoice))
                return true;
            this.ShowError(this.GetLocalizedText("msgAuthorizeRequired", "Please sign in to Vimeo first."));
            return false;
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
