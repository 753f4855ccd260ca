/*
 * Settings form for the YouTube Live output: it creates the oAuthYouTubeLive that serves as the
 * output's stream auth and toggles sign-in and sign-out from one button. It opens the broadcast
 * dialog in "editchannel" mode only after a successful token refresh. The account label and the
 * sign-in button's text are recomputed after each sign-in change. The three controls are placed
 * relative to the base form's Delete button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using XSplit.ControlLibrary;

namespace YouTubeLive
{
    /// <summary>
    /// The YouTube Live output's settings form: the common settings, signing in to and out of
    /// YouTube, and the broadcast dialog's answer kept as the output's stream info.
    /// </summary>
    public partial class frmYouTubeLive : ChannelPropsForm1
    {
        public static string ServiceName = "YouTubeLive";
        public static string MenuName = "YouTube Live";
        public static Bitmap ServiceIcon = new Bitmap(16, 16);

        /// <summary>
        /// List the channel's default (persistent) broadcast in the broadcast dialog
        /// (YOUTUBELISTDEFAULTSTREAM).
        /// </summary>
        internal static bool YoutubeListDefaultStream = StaticClass.CheckConfig("YOUTUBELISTDEFAULTSTREAM", "youtubelistdefaultstream", false);

        internal oAuthYouTubeLive oauth;

        Button btnSignIn;
        Button btnSetStreamInfo;
        Label lblAccount;

        public frmYouTubeLive()
        {
            InitializeComponent();

            // Stops here in design mode, so no service name or auth object is set up.
            if (DesignMode) return;

            _serviceName = ServiceName;

            // The same object is the base form's StreamAuth and this form's oauth, through which
            // the buttons reach sign-in and sign-out.
            StreamAuth = oauth = new oAuthYouTubeLive(this);
        }

        public frmYouTubeLive(ChannelPropsArgs args)
            : this()
        {
            // Without arguments, Host, Channel and isAdding keep their defaults; the labels are
            // filled in either way.
            if (args != null)
            {
                Host = args.AddinHost;
                Channel = args.Channel;
                isAdding = args.ShowWizardOnLoad;
            }
            RefreshAuthorizedState();
        }

        void btnSignIn_Click(object sender, EventArgs e)
        {
            // A click while signed in signs out at once; a failed sign-in shows a message, and the
            // labels are refreshed in every case.
            if (oauth.IsSignedIn)
                oauth.SignOut();
            else if (!oauth.SignIn())
                frmMessageBox.Show(this, GetLocalizedText("msgYouTubeSignInFailed", "Signing in to YouTube failed."), Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            RefreshAuthorizedState();
        }

        /// <summary>
        /// Signed in, the broadcast dialog opens to edit the answer; nothing changes at YouTube.
        /// </summary>
        void btnSetStreamInfo_Click(object sender, EventArgs e)
        {
            // The refresh is tried only when signed in; either failure shows the expired-sign-in
            // message instead of the dialog.
            if (!oauth.IsSignedIn || !oauth.TryRefreshToken())
                frmMessageBox.Show(this, GetLocalizedText("msgAuthExpiredOrInvalid"), Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            else
                oauth.showPrestreamDialog(new StartStreamArgs { Channel = Channel }, "editchannel");
        }

        void RefreshAuthorizedState()
        {
            lblAccount.Text = oauth.IsSignedIn ? GetLocalizedText("lblYouTubeSignedIn", "Signed in to YouTube.") : GetLocalizedText("lblYouTubeSignedOut", "Not signed in.");
            btnSignIn.Text = oauth.IsSignedIn ? GetLocalizedText("btnSignOut", "Sign out") : GetLocalizedText("btnSignIn", "Sign in");
        }

        /// <summary>
        /// The account line sits beside the Delete button, Set stream info under Sign in.
        /// </summary>
        protected override void OnAfterPositionVesTable()
        {
            // Returns while the controls do not exist yet, so the method can run before
            // InitializeComponent has created them.
            if (btnSignIn == null) return;
            lblAccount.Top = btnDeleteChannel.Top + 5;
            btnSignIn.Top = btnDeleteChannel.Top;
            btnSetStreamInfo.Top = btnDeleteChannel.Top + 30;
            // The form ends 32 pixels below the top of Set stream info: Delete at 100 puts that
            // button at 130 and the client height at 162.
            ClientSize = new Size(ClientSize.Width, btnSetStreamInfo.Top + 32);
        }

        /// <summary>
        /// Both buttons start at the same place; the closing call to OnAfterPositionVesTable moves
        /// them to their final rows.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnSignIn = new System.Windows.Forms.Button();
            this.btnSetStreamInfo = new System.Windows.Forms.Button();
            this.lblAccount = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblAccount
            // 
            this.lblAccount.AutoSize = true;
            this.lblAccount.Location = new System.Drawing.Point(155, 0);
            this.lblAccount.Name = "lblAccount";
            // 
            // btnSignIn
            // 
            this.btnSignIn.AutoSize = true;
            this.btnSignIn.Location = new System.Drawing.Point(320, 0);
            this.btnSignIn.Name = "btnSignIn";
            this.btnSignIn.Click += new System.EventHandler(this.btnSignIn_Click);
            // 
            // btnSetStreamInfo
            // 
            this.btnSetStreamInfo.AutoSize = true;
            this.btnSetStreamInfo.Location = new System.Drawing.Point(320, 0);
            this.btnSetStreamInfo.Name = "btnSetStreamInfo";
            this.btnSetStreamInfo.Text = "Set stream info";
            this.btnSetStreamInfo.Click += new System.EventHandler(this.btnSetStreamInfo_Click);
            // 
            // frmYouTubeLive
            // 
            this.Controls.Add(this.lblAccount);
            this.Controls.Add(this.btnSignIn);
            this.Controls.Add(this.btnSetStreamInfo);
            this.Name = "frmYouTubeLive";
            this.Text = "YouTube Live";
            this.ResumeLayout(false);
            this.PerformLayout();
            OnAfterPositionVesTable();
        }
    }
}
