using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using BriviRa.Xsplit.AddinFramework;
using DailyMotion;
using DailyMotion.ApiBase;
using XSplit.ControlLibrary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Dailymotion output as the host drives it, against the service stand-in.
    /// </summary>
    public class DailyMotionTests
    {
        static readonly string Standin = Environment.GetEnvironmentVariable("STANDIN") ?? "http://127.0.0.1:443";

        static DailyMotionTests()
        {
            if (Environment.GetEnvironmentVariable("DAILYMOTION_API") == null)
                Environment.SetEnvironmentVariable("DAILYMOTION_API", Standin + "/dailymotion/api");
            if (Environment.GetEnvironmentVariable("DAILYMOTION_WWW") == null)
                Environment.SetEnvironmentVariable("DAILYMOTION_WWW", Standin + "/dailymotion/www");
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "BroadcastOutputs.slnx")))
                root = Path.GetDirectoryName(root);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        static string Get(string path)
        {
            using (var web = new WebClient())
                return web.DownloadString(Standin + path);
        }

        /// <summary>
        /// A fresh account, signed in to the stand-in's site, so that the sign-in page picks it.
        /// </summary>
        static string SiteUser(bool canCreateLive = true)
        {
            var user = "dm" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Get("/dailymotion/admin/login?username=" + user + "&can_create_live=" + (canCreateLive ? "true" : "false"));
            return user;
        }

        static TestHost Host()
        {
            var main = new Form();
            var host = new TestHost();
            host.Answer = (name, args) => name == "getmainform" ? main : null;
            return host;
        }

        static frmDailyMotion Open(TestHost host, Channel channel, bool wizard = false)
        {
            var form = new frmDailyMotion(new ChannelPropsArgs { AddinHost = host, Channel = channel, ShowWizardOnLoad = wizard });
            form.Show();
            Application.DoEvents();
            return form;
        }

        static void ToggleSignIn(frmDailyMotion form) => Ui.Click(Ui.Find<Label>(form, "lblAuthorize"));

        /// <summary>
        /// Presses OK; the messages shown on the way.
        /// </summary>
        static string OkMessage(frmDailyMotion form)
        {
            Ui.Messages.Clear();
            Ui.Find<Button>(form, "btnOK").PerformClick();
            return Ui.Messages.LastOrDefault();
        }

        [Fact]
        public void SignIn_ShowsAccount_OkSavesDisplayName_SignOutRevokes()
        {
            var user = SiteUser();
            Ui.Run(() =>
            {
                var channel = new Channel();
                var form = Open(Host(), channel);
                ToggleSignIn(form);
                Assert.Equal(user, Ui.Find<TextBox>(form, "txtUsername").Text);
                Assert.Null(OkMessage(form));
                Assert.Equal("Dailymotion - " + user, channel.DisplayName);

                var token = form.oauth.AccessTokenJson.access_token;
                ToggleSignIn(form);
                Assert.Equal("Authorize", Ui.Find<Label>(form, "lblAuthorize").Text);
                var e = Assert.Throws<WebException>(() => Get("/dailymotion/api/user/me?access_token=" + token));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
            });
        }

        [Fact]
        public void AddWizard_CancelCancelsTheAdd_OkOpensTheForm_EditModeFromButton()
        {
            Ui.Run(() =>
            {
                Ui.WhenShown<AutoSetup>(w => w.CancelButton.PerformClick());
                Assert.Throws<ChannelPropsCanceledException>(() => Open(Host(), null, wizard: true));

                Ui.WhenShown<AutoSetup>(w => { Assert.Equal(AutoSetup.AUTOSETUP_MODE_ADD, w.Mode); ((Button)w.AcceptButton).PerformClick(); });
                var form = Open(Host(), null, wizard: true);
                Assert.NotNull(form.Channel);

                byte mode = 99;
                Ui.WhenShown<AutoSetup>(w => { mode = w.Mode; ((Button)w.AcceptButton).PerformClick(); });
                Ui.Find<Button>(form, "btnSetupWizard").PerformClick();
                Assert.Equal(AutoSetup.AUTOSETUP_MODE_EDIT, mode);
            });
        }

        [Fact]
        public void ServerCombo_ListsAutoAndIngests_ChoiceSavedAndShownOnEdit()
        {
            SiteUser();
            Ui.Run(() =>
            {
                var channel = new Channel();
                var form = Open(Host(), channel);
                ToggleSignIn(form);
                var combo = Ui.Find<ComboBoxPing>(form, "cboIngestWithPing");
                var items = combo.Items.Cast<KeyValuePair<string, string>>().ToList();
                Assert.Equal("Auto", items[0].Key);
                var europe = items.Single(i => i.Key == "Europe");
                Assert.StartsWith("rtmp://127.0.0.1:", europe.Value);

                combo.SelectedIndex = items.IndexOf(europe);
                Assert.Null(OkMessage(form));
                Assert.Equal(europe.Value, channel.PreferredRtmpUrl);

                var edit = Open(Host(), channel);
                Assert.Equal("Europe", Ui.Find<ComboBoxPing>(edit, "cboIngestWithPing").Text);
            });
        }

        [Fact]
        public void AccountThatMayNotCreateLive_IsRefusedAtOk()
        {
            var user = SiteUser();
            Ui.Run(() =>
            {
                var channel = new Channel();
                var form = Open(Host(), channel);
                ToggleSignIn(form);
                Assert.Null(OkMessage(form));

                Get("/dailymotion/admin/login?username=" + user + "&can_create_live=false");
                var edit = Open(Host(), channel);
                Assert.Equal("You are not allowed to create live streams.", OkMessage(edit));
                Assert.NotEqual(DialogResult.OK, edit.DialogResult);
            });
        }

        [Fact]
        public void ExpiredAccessToken_IsRefreshedOnTheNextCall()
        {
            SiteUser();
            Ui.Run(() =>
            {
                var form = Open(Host(), new Channel());
                ToggleSignIn(form);
                var token = form.oauth.AccessTokenJson.access_token;
                Get("/dailymotion/admin/expire?access_token=" + token);

                Assert.NotNull(form.oauth.GetAllLiveVideos().ToList());
                Assert.NotEqual(token, form.oauth.AccessTokenJson.access_token);
                Assert.True(form.oauth.HasSavedAuthorization);
            });
        }

        [Fact]
        public void ExpiredAccessToken_WithRefusedRefresh_SignsOutAndRethrows()
        {
            SiteUser();
            Ui.Run(() =>
            {
                var form = Open(Host(), new Channel());
                ToggleSignIn(form);
                form.oauth.AccessTokenJson.refresh_token = "not-a-refresh-token";
                Get("/dailymotion/admin/expire?access_token=" + form.oauth.AccessTokenJson.access_token);

                var e = Assert.Throws<DMApiException>(() => form.oauth.GetAllLiveVideos().ToList());
                Assert.Equal(ErrorCode.AccessTokenExpired, e.ErrorResponse.error.code);
                Assert.False(form.oauth.HasSavedAuthorization);
            });
        }

        [Fact]
        public void ResponseHelper_ErrorReplies()
        {
            var failed = new Response { error = new DMError { code = ErrorCode.AccessTokenExpired, message = "expired" } };
            Assert.True(failed.IsNullOrUnsuccessful(out var e));
            var dm = Assert.IsType<DMApiException>(e);
            Assert.Equal(ErrorCode.ParameterMissingOrInvalid, dm.ErrorResponse.error.code);
            Assert.Equal("expired", dm.Message);
            Assert.True(((IResponse)null).IsNullOrUnsuccessful(out e));
            Assert.IsType<NullReferenceException>(e);
            Assert.False(new Response().IsNullOrUnsuccessful(out e));
            Assert.Equal("expired", ResponseHelper.GetErrorMessageOrDefault(failed, "default"));
            Assert.Equal("default", ResponseHelper.GetErrorMessageOrDefault(new Response(), "default"));
        }
    }
}
