using System;
using System.Drawing;
using System.Windows.Forms;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using XSplit.ControlLibrary;

namespace YouTubeLive
{
    /// <summary>
    /// The YouTube Live output's settings form: the common settings, and signing in to and out of
    /// YouTube.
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
        Label lblAccount;

        public frmYouTubeLive()
        {
            InitializeComponent();

            if (DesignMode) return;

            StreamAuth = oauth = new oAuthYouTubeLive(this);
        }

        public frmYouTubeLive(ChannelPropsArgs args)
            : this()
        {
            if (args != null)
            {
                Host = args.AddinHost;
                Channel = args.Channel ?? new Channel { ServiceName = ServiceName, Name = MenuName };
            }
            RefreshAuthorizedState();
        }

        void btnSignIn_Click(object sender, EventArgs e)
        {
            if (oauth.IsSignedIn)
                oauth.SignOut();
            else if (!oauth.SignIn())
                frmMessageBox.Show(this, GetLocalizedText("msgYouTubeSignInFailed", "Signing in to YouTube failed."), Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            RefreshAuthorizedState();
        }

        void RefreshAuthorizedState()
        {
            lblAccount.Text = oauth.IsSignedIn ? GetLocalizedText("lblYouTubeSignedIn", "Signed in to YouTube.") : GetLocalizedText("lblYouTubeSignedOut", "Not signed in.");
            btnSignIn.Text = oauth.IsSignedIn ? GetLocalizedText("btnSignOut", "Sign out") : GetLocalizedText("btnSignIn", "Sign in");
        }

        private void InitializeComponent()
        {
            this.btnSignIn = new System.Windows.Forms.Button();
            this.lblAccount = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblAccount
            // 
            this.lblAccount.AutoSize = true;
            this.lblAccount.Location = new System.Drawing.Point(12, 17);
            this.lblAccount.Name = "lblAccount";
            // 
            // btnSignIn
            // 
            this.btnSignIn.AutoSize = true;
            this.btnSignIn.Location = new System.Drawing.Point(200, 12);
            this.btnSignIn.Name = "btnSignIn";
            this.btnSignIn.Click += new System.EventHandler(this.btnSignIn_Click);
            // 
            // frmYouTubeLive
            // 
            this.ClientSize = new System.Drawing.Size(320, 50);
            this.Controls.Add(this.lblAccount);
            this.Controls.Add(this.btnSignIn);
            this.Name = "frmYouTubeLive";
            this.Text = "YouTube Live";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
