/*
 * Connects a channel to the Kick service and prepares each stream start. GetRtmp(StartStreamArgs)
 * drives the pre-stream path. It loads the saved token from profile data and takes the ingest URL
 * and key from the first channel the API returns. It gets title, category and tags from stored
 * StreamInfo JSON, the legacy profile keys or a popup, patches the remote channel, then caps
 * resolution and bitrate before returning the RTMP target. Token state sits behind Api and is
 * mirrored into profile data by SaveTokenInfo and read back by LoadTokenInfoAsNeeded, so a token
 * change needs a save to persist. The OAuth code exchange and GetTokenDetails3 return JSON holding
 * the token, the username and a storage id; Channel, User and Username are shared by all these
 * paths.
 */
using Kick.ApiBase;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Data;
using XSplit.ControlLibrary;
using XSplit.ControlLibrary.Extensions;

namespace Kick
{
    /// <summary>
    /// Most members reach the host, localized text and profile data through _parent, which Dispose
    /// and the finalizer set to null; of the methods here, only OnBeforeStreamStop checks it before
    /// use.
    /// </summary>
    public class Auth : StreamAuth, IDisposable
    {
        private readonly string _configXmlFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".config.xml");
        /// <summary>
        /// The constructor casts with 'as', so this is null when the ChannelProps passed in is not
        /// a Props, while channelProps keeps the reference either way.
        /// </summary>
        internal Props _parent;

        #region profile data keys
        /// <summary>
        /// Profile keys for the legacy title, category id and always-use flag, read only when the
        /// channel has no StreamInfo JSON.
        /// </summary>
        private const string PROFILE_DATA_STREAM_TITLE = "stream_title";
        private const string PROFILE_DATA_CATEGORY_ID = "category_id";
        private const string PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO = "always_use_this_stream_info";
        #endregion

        private const string homeUrl = "https://kick.com";
        private bool _isBwTesting;

        #region Authorization Disposable

        public Auth(ChannelProps parent)
        {
            _parent = parent as Props;
            channelProps = parent;
            RequestTimeout = 10 * 1000;
        }

        ~Auth()
        {
            _parent = null;
        }

        public void Dispose()
        {
            _parent = null;
        }

        private ChannelProps channelProps;
        #endregion

        #region base overrides
        /// <summary>
        /// Reports only whether the channel already holds both an RTMP URL and a stream name; no
        /// API call is made, though the share link is rewritten as a side effect.
        /// </summary>
        public override bool CheckRtmp()
        {
            return GetRtmp(out string rtmpUrl, out string streamName);
        }

        /// <summary>
        /// Returns false with streamArgs.Cancel set when the user cancels or a patch fails, and
        /// false with streamArgs.Exception set when no token could be loaded. Otherwise it copies
        /// the channel's RTMP URL and stream name into streamArgs and returns true only if both are
        /// non-empty. Bandwidth-test starts skip the token, patch and limit steps and go straight
        /// to base.GetRtmp.
        /// </summary>
        public override bool GetRtmp(StartStreamArgs streamArgs)
        {
            // The channel from the arguments is adopted only when none is set, so an existing
            // Channel takes precedence.
            if (Channel == null)
            {
                Channel = streamArgs.Channel;
            }

			if (!streamArgs.xsplitbwtest)
			{
                // Must run before HasAuthToken is tested: it restores the token from profile data
                // unless one is already held for this channel's username.
                LoadTokenInfoAsNeeded();
				if (!HasAuthToken)
				{
					streamArgs.Exception = new ShowMessageException(_parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
					return false;
				}

				// Errors are logged, not shown, here; on failure, no token or no channel the
				// stored RtmpUrl and StreamName stay as they were.
				var channels = getChannels(false);
				// Only the first channel returned supplies the ingest URL and key.
				if (channels != null && channels.Any())
				{
					var stream = channels.FirstOrDefault().stream;
					Channel.RtmpUrl = stream.url;
					Channel.StreamName = stream.key;
				}
				IEnumerable<string> categoryTags = null;
				// Without the dialog, values come from the stored StreamInfo JSON, or from the
				// legacy profile keys when StreamInfo is empty, in which case categoryTags stays
				// null.
				if (streamArgs.SuppressPrestreamDialog)
				{
					// need to get title and game id
					string title, catId;
					StreamInfoMode infoMode;
					if (string.IsNullOrEmpty(Channel.StreamInfo))
					{
						getPrestreamParams(out title, out catId, out infoMode);
					}
					else
					{
						var ps = BriviRa.Xsplit.AddinFramework.Utils.FromJson<PrestreamParams>(Channel.StreamInfo);
						title = ps.title;
						catId = ps.categoryId;
						infoMode = StreamInfoModeHelper.Resolve(ps.streamInfoMode, ps.alwaysUseThisInfo);
						categoryTags = ps.tags;
					}

					// Only SaveAsDefault patches the remote channel on this path; other modes
					// start the stream with the channel's current remote info.
					if (infoMode == StreamInfoMode.SaveAsDefault)
					{
						// patch channel info
						bool patchResult;

						try
						{
							patchResult = Api.PatchChannel(title, catId, categoryTags);
						}
						catch (ApiException ex)
						{
							patchResult = false;
							BriviRa.Xsplit.AddinFramework.Utils.LogException(ex, "Error in patching channel.", null, null);
						}

						// Sets Cancel to true and returns false in one expression.
						if (!patchResult)
							return !(streamArgs.Cancel = true);
					}
				}
				else
				{
					// show the prestream popup
					if (showPrestreamDialog(out string title, out string catId, out StreamInfoMode infoMode, out IEnumerable<string> tags, out bool save, "prestream") != DialogResult.OK)
						return !(streamArgs.Cancel = true);

					// patch channel info so that the selected category is applied
					if (infoMode != StreamInfoMode.AskEveryTimeButDoNotSave && patchChannel(title, catId, tags) != DialogResult.OK)
						return !(streamArgs.Cancel = true);

					// False whenever the popup was not shown, because showPrestreamDialog only
					// takes HasChanges from a popup that returned OK.
					streamArgs.SaveChannelChanges = save;
				}

				// With a custom output size the pixel count is compared with
				// Props.MaxStreamableResolution; for example 2560 x 1440 gives 3686400, and if
				// that is larger the size is replaced by the maximum width and height and the
				// notice names the original size.
				if (Channel.DontUseDefaultMixerResolution)
				{
					int width = Channel.VideoWidth;
					int height = Channel.VideoHeight;
					if (height * width > Props.MaxStreamableResolution)
					{
						Channel.VideoWidth = Props.MaxStreamableResolutionWidth;
						Channel.VideoHeight = Props.MaxStreamableResolutionHeight;
						_parent.Host.CallFunction2("showgrowlnotice",
							string.Format(_parent.GetLocalizedText("msgOutputResolutionAdjustedToMaxSupported"), string.Format("{0} x {1}", width, height)),
							Channel.DisplayName, "info");
					}
				}
				else
				{
					// Otherwise the host's stage resolution is read as a "width,height" string,
					// such as "1920,1080" giving 1920 and 1080; it must hold at least two
					// comma-separated integers.
					var res = _parent.Host.GetProperty("resolution").Split(',');
					int width = Convert.ToInt32(res[0]);
					int height = Convert.ToInt32(res[1]);
					if (height * width > Props.MaxStreamableResolution)
					{
						var host = _parent.Host;
						// While already streaming, the stage is left alone and only this channel's
						// output size is lowered; when not streaming, the host's stage resolution
						// itself is set to the maximum.
						if (Convert.ToBoolean(host.GetProperty("isstreaming")))
						{
							Channel.VideoWidth = Props.MaxStreamableResolutionWidth;
							Channel.VideoHeight = Props.MaxStreamableResolutionHeight;
							host.CallFunction2("showgrowlnotice",
								string.Format(_parent.GetLocalizedText("msgOutputResolutionAdjustedToMaxSupported1"), string.Format("{0} x {1}", Channel.VideoWidth, Channel.VideoHeight)),
								Channel.DisplayName, "info");
						}
						else
						{
							host.CallFunction2("setresolution", string.Format("{0},{1}", Props.MaxStreamableResolutionWidth, Props.MaxStreamableResolutionHeight));
							host.CallFunction2("showgrowlnotice",
								string.Format(_parent.GetLocalizedText("msgStageResolutionAdjustedToMaxSupported"), string.Format("{0} x {1}", width, height)),
								Channel.DisplayName, "info");
						}
					}
				}

				// A MaxBitrateUpperLimit of zero or less turns the bitrate cap off.
				if (Props.MaxBitrateUpperLimit > 0)
				{
					var maxBitrate = Channel.MaxBitrate;
					if (!string.IsNullOrEmpty(maxBitrate))
					{
						// MaxBitrate is held as text like "6000k": splitting on 'k' and parsing
						// the first piece gives 6000, which is rewritten as "<limit>k" only when
						// above the limit; a value that doesn't parse is left as is.
						var maxBitrates = maxBitrate.Split(new[] { 'k' }, StringSplitOptions.RemoveEmptyEntries);
						int maxBitrateValue;
						if ((maxBitrates.Length > 0) && int.TryParse(maxBitrates[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out maxBitrateValue) && maxBitrateValue > Props.MaxBitrateUpperLimit)
						{
							Channel.MaxBitrate = string.Format("{0}k", Props.MaxBitrateUpperLimit);
							_parent.Host.CallFunction2("showgrowlnotice",
								string.Format(_parent.GetLocalizedText("msgMaxBitrateAdjustedToMaxSupported"), maxBitrate),
								Channel.DisplayName, "info");
						}
					}
				}
			}
			// Runs for bandwidth-test and normal starts alike, after all channel changes above and
			// before the RTMP fields are copied into streamArgs.
			base.GetRtmp(streamArgs);
			if (!string.IsNullOrEmpty(Channel.Username) && !string.IsNullOrEmpty(Channel.Username))
            {
                Username = Channel.Username;
            }
            streamArgs.RtmpUrl = Channel.RtmpUrl;
            streamArgs.StreamName = Channel.StreamName;

            return !string.IsNullOrEmpty(Channel.RtmpUrl) && !string.IsNullOrEmpty(Channel.StreamName);
        }

        /// <summary>
        /// A null or empty profileId falls back to _parent.ProfileId2; setProfileData below uses
        /// the same rule.
        /// </summary>
        private T getProfileData<T>(string name, string profileId = null)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                profileId = _parent.ProfileId2;
            }

            return _parent.GetProfileData<T>(profileId, name);
        }

        private void setProfileData(string name, object value, string profileId = null)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                profileId = _parent.ProfileId2;
            }

            _parent.SetProfileData(profileId, name, value);
        }

        private void getPrestreamParams(out string title, out string catId, out StreamInfoMode streamInfoMode)
        {
            title = getProfileData<string>(PROFILE_DATA_STREAM_TITLE, null);
            catId = getProfileData<string>(PROFILE_DATA_CATEGORY_ID, null);

            // Read as object so a missing key yields null, which counts as false; unboxing a null
            // straight to bool would throw.
            var legacyAlwaysUseThisInfo = getProfileData<object>(PROFILE_DATA_ALWAYS_USE_THIS_STREAM_INFO, null);
            bool alwaysUseThisInfo = legacyAlwaysUseThisInfo != null && (bool)legacyAlwaysUseThisInfo;

            streamInfoMode = StreamInfoModeHelper.FromLegacyAlwaysUseThisInfo(alwaysUseThisInfo);
        }

        /// <summary>
        /// Gives the host the pre-stream settings as JSON: built from the legacy profile keys when
        /// StreamInfo is empty, otherwise the stored JSON with streamInfoMode normalized through
        /// Resolve.
        /// </summary>
        public override string GetPrestreamParams()
        {
            if (string.IsNullOrEmpty(Channel.StreamInfo))
            {
                getPrestreamParams(out string title, out string catId, out StreamInfoMode streamInfoMode);

                return BriviRa.Xsplit.AddinFramework.Utils.ToJson(new PrestreamParams
                {
                    title = title,
                    categoryId = catId,
                    streamInfoMode = StreamInfoModeHelper.ToJsString(streamInfoMode)
                });
            }

            var parms = BriviRa.Xsplit.AddinFramework.Utils.FromJson<PrestreamParams>(Channel.StreamInfo);
            parms.streamInfoMode = StreamInfoModeHelper.ToJsString(StreamInfoModeHelper.Resolve(parms.streamInfoMode, parms.alwaysUseThisInfo)); // handle backward compatibility
            return BriviRa.Xsplit.AddinFramework.Utils.ToJson(parms);
        }

        /// <summary>
        /// Writes the chosen settings as StreamInfo JSON; GetRtmp, GetPrestreamParams and
        /// showPrestreamDialog then read this instead of the profile keys.
        /// </summary>
        private void setPrestreamParams(string title, string catId, StreamInfoMode streamInfoMode, IEnumerable<string> tags)
        {
            Channel.StreamInfo = BriviRa.Xsplit.AddinFramework.Utils.ToJson(new PrestreamParams
            {
                title = title,
                categoryId = catId,
                streamInfoMode = StreamInfoModeHelper.ToJsString(streamInfoMode),
                tags = tags
            });
        }

        /// <summary>
        /// Stores the host's string as StreamInfo without parsing or checking it; it is parsed only
        /// when later read through FromJson.
        /// </summary>
        public override bool SetPrestreamParams(string pparams)
        {
            Channel.StreamInfo = pparams;
            return true;
        }

        /// <summary>
        /// In "prestream" mode the popup appears only when the info mode is AskEveryTime, otherwise
        /// OK is returned with the stored values; any other mode string always shows it. On OK the
        /// popup's values are saved to StreamInfo and returned; on any other result the stored
        /// values are returned unchanged.
        /// </summary>
        internal DialogResult showPrestreamDialog(out string streamTitle, out string categoryId, out StreamInfoMode streamInfoMode, out IEnumerable<string> tags, out bool saveChannelChanges, string mode = "prestream")
        {
            string title;
            string catId;
            StreamInfoMode infoMode;
            saveChannelChanges = false;
            IEnumerable<string> customTags = new string[0];


            // Each stored tag is cut at its first character from this set and empty results are
            // dropped: "retro-games" becomes "retro", while "#speed" becomes empty and is removed.
            const string invalidTagChars = "%$#@!~^&*`()-_=+[{]}' ";
            if (string.IsNullOrEmpty(Channel.StreamInfo))
            {
                getPrestreamParams(out title, out catId, out infoMode);
            }
            else
            {
                var ps = BriviRa.Xsplit.AddinFramework.Utils.FromJson<PrestreamParams>(Channel.StreamInfo);
                title = ps.title;
                catId = ps.categoryId;
                infoMode = StreamInfoModeHelper.Resolve(ps.streamInfoMode, ps.alwaysUseThisInfo);

                //remove symbols
                customTags = ps.tags == null ? Enumerable.Empty<string>() : ps.tags.Select(t => t.Split(invalidTagChars.ToCharArray())[0]).Where(t => !string.IsNullOrEmpty(t));
            }

            DialogResult result = DialogResult.None;
            if (mode == "prestream" && infoMode != StreamInfoMode.AskEveryTime)
            {
                // just return
                result = DialogResult.OK;
            }
            else
            {
                using (new WaitCursorBackground())
                {
                    var mainForm = (Form)_parent.Host.CallFunction2("getmainform");

                    if (mainForm.WindowState == FormWindowState.Minimized)
                    {
                        mainForm.WindowState = FormWindowState.Normal;
                    }

                    StreamPopup popup = null;
                    // The popup is created and filled on the main form's thread through
                    // InvokeIfRequired, so the caller need not be on the UI thread.
                    mainForm.InvokeIfRequired(() =>
                    {
                        popup = new StreamPopup(_parent);
                        popup.Title = title;
                        popup.CategoryId = catId;
                        popup.Mode = mode;
                        popup.InfoMode = infoMode;
                        popup.Tags = customTags;

                        // Matching TopMost keeps the popup from opening behind a topmost main
                        // window.
                        if (Win32.IsWindowTopMost(mainForm.Handle))
                        {
                            popup.TopMost = true;
                        }

                        popup.Init();
                    });

                    // Pumps messages while popup.firstLoadEnd is true, leaving early when DoEvents
                    // returns true or the properties form becomes visible.
                    while (popup.firstLoadEnd)
                    {
                        if (XSplit.ControlLibrary.Utils.DoEvents() || _parent.Visible)
                        {
                            break;
                        }
                    }

                    // A visible properties form owns the dialog; otherwise the main form does,
                    // being re-enabled first so it can host a modal dialog and sent WM_ACTIVATE
                    // with WA_ACTIVE afterwards.
                    if (_parent.Visible)
                    {
                        result = popup.ShowDialog(_parent);
                    }
                    else
                    {
                        mainForm.InvokeIfRequired(() =>
                        {
                            if (!mainForm.Enabled)
                            {
                                mainForm.Enabled = true;
                            }
                            result = popup.ShowDialog(mainForm);
                            if (mainForm != null)
                            {
                                WinApi.SendMessage(mainForm.Handle, WinApi.WM_ACTIVATE, (IntPtr)XSplit.ControlLibrary.Utils.MakeDWord((int)WinApi.WA_ACTIVE, 0), mainForm.Handle);
                            }
                        });
                    }

                    if (result == DialogResult.OK)
                    {
                        title = popup.Title;
                        catId = popup.CategoryId;
                        infoMode = popup.InfoMode;
                        customTags = popup.Tags;
                        setPrestreamParams(title, catId, infoMode, customTags);
                        saveChannelChanges = popup.HasChanges;
                    }
                    // The popup is disposed on the main form's thread whatever the dialog result.
                    mainForm.InvokeIfRequired(() => popup.Dispose());
                }
            }

            streamTitle = title;
            categoryId = catId;
            streamInfoMode = infoMode;
            tags = customTags;
            return result;
        }

        /// <summary>
        /// Besides reporting the stored URL and key, this sets both Channel.Link and ShareLink on
        /// every call.
        /// </summary>
        public override bool GetRtmp(out string rtmpUrl, out string streamName)
        {
            streamName = Channel.StreamName;
            rtmpUrl = Channel.RtmpUrl;
            Channel.Link = ShareLink = string.Format("{0}/{1}", homeUrl, Channel.StreamChannel);

            return !string.IsNullOrEmpty(rtmpUrl) && !string.IsNullOrEmpty(streamName);
        }

		/// <summary>
		/// Re-enables the host's main menu after the base stop handling has run.
		/// </summary>
		public override void OnBeforeStreamStop(StartStreamArgs streamArgs)
        {
            base.OnBeforeStreamStop(streamArgs);
            if (_parent != null)
            {
				_parent.Host.CallFunction2("enable-mainmenu");
            }
        }

        /// <summary>
        /// Maps each channel slug to "url|key"; a repeated slug keeps its last entry, and a missing
        /// token or API error gives an empty dictionary after the error is shown.
        /// </summary>
        public override Dictionary<string, string> GetChannels()
        {
            var channels = new Dictionary<string, string>();
            var streamChannels = getChannels();
            if (streamChannels != null)
            {
                foreach (var channel in streamChannels)
                {
                    Api.Stream stream = channel.stream;
					channels[channel.slug] = string.Format("{0}|{1}", stream.url, stream.key);
                }
            }
            return channels;
        }

        private IEnumerable<Api.Channel> getChannels() => getChannels(true);

        /// <summary>
        /// Returns null when no token is held or when the API throws ApiException; showError
        /// chooses between an error box and a log entry, and other exception types propagate.
        /// </summary>
        private IEnumerable<Api.Channel> getChannels(bool showError)
        {
            IEnumerable<Api.Channel> channels = null;

            if (HasAuthToken)
            {
                try
                {
                    channels = Api.GetChannels();
                }
                catch (ApiException ex)
                {
                    if (showError)
                    {
                        // "{1}{1}{0}{1}{1}" with NewLine as {1} places the API message between two
                        // blank lines.
                        _parent.ShowError(string.Format(_parent.GetLocalizedText("msgGetChannels_APIError"), string.Format("{1}{1}{0}{1}{1}", ex.Message, Environment.NewLine)));
                    }
                    else
                    {
                        BriviRa.Xsplit.AddinFramework.Utils.LogException(ex, "Get-channels had an error", "", "");
                    }
                }
            }

            return channels;
        }       

        /// <summary>
        /// Clears the in-memory token, optionally revokes it remotely, then persists the token
        /// state as it stands after clearing.
        /// </summary>
        internal void DeauthorizeAndSave(bool revokeOnApi = true)
        {
            Api.ClearAccessToken();

            if (revokeOnApi)
            {
                Api.RemoveAccessToken();
            }

            SaveTokenInfo();
        }

        /// <summary>
        /// With both a token and a Username it signs out; otherwise it starts the external
        /// authorization flow.
        /// </summary>
        internal void ToggleAuthorization(IWin32Window caller)
        {
            if (HasAuthToken && !string.IsNullOrEmpty(Username))
            {
                DeauthorizeAndSave();
            }
            else
            {
                authorizeAndSave(caller);
            }
        }

        /// <summary>
        /// A new code verifier is generated for each attempt and passed to Api.GetAuthUrl; success
        /// comes back through authResult.
        /// </summary>
        private bool authorizeAndSave(IWin32Window caller)
        {
            bool authResult;
            using (ExternalAuth externalAuth = new ExternalAuth())
            {
                externalAuth.DoAuthProc(this, _parent, _parent.Host, Api.GetAuthUrl(Utility.GenerateCodeVerifier()), out authResult);
            }
            return authResult;
		}

		internal bool HasAuthToken { get { return Api.HasAccessToken; } }

		internal bool CheckAuthorizationState()
        {
            return CheckAuthorizationState(_parent, _parent.Text);
        }

        internal bool CheckAuthorizationState(IWin32Window owner, string text)
        {
            if (!HasAuthToken)
            {
                _parent.ShowError(owner, _parent.GetLocalizedText("msgAuthorizeRequired"), text);
                return false;
            }
            return true;
		}

		/// <summary>
		/// Profile data is rewritten only when the call succeeded and a new token was actually
		/// obtained; the API result is returned either way.
		/// </summary>
		internal bool RefreshAuthTokenAsNeeded(bool? isTokenDataExpired = null)
        {
            bool refreshed;
            var res = Api.RefreshAccessTokenAsNeeded(out refreshed, isTokenDataExpired);
            if (res && refreshed)
            {
                SaveTokenInfo();
            }
            return res;
        }

        /// <summary>
        /// Only JSON payloads starting with "{" are handled: a code is exchanged and true returned,
        /// otherwise the service's error text or a generic message is shown and false returned.
        /// Other input returns false without a message.
        /// </summary>
        internal bool ProcessAuthResult(string param)
        {
            Utility.WriteToDebugView("ProcessAuthResult triggered", "pvdebug");
            if (param.StartsWith("{"))
            {
                var result = BriviRa.Xsplit.AddinFramework.Utils.FromJson<OAuthResultXbcBeta>(param);

                if (!string.IsNullOrEmpty(result.code))
                {
                    ExchangeOAuthCodeToToken(result.code);
                    return true;
                }

                _parent.ShowError(result != null && !string.IsNullOrEmpty(result.error) ? result.error : _parent.GetLocalizedText("msgAPIError"));
            }
            return false;
        }

		/// <summary>
		/// The code may arrive as "code|verifier"; "abc|xyz" gives code "abc" and verifier "xyz"
		/// and selects the XBC path, and any further "|" parts are ignored. XBC callers get a JSON
		/// XbcConfigTokenObject even on failure; other callers get JSON only when a user with a
		/// name and non-zero id was loaded, else null.
		/// </summary>
		public override string ExchangeOAuthCodeToToken(string code)
        {
            Utility.WriteToDebugView("ExchangeOAuthCodeToToken triggered", "pvdebug");
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            string codeVerifier = null;
            if (code.Contains('|'))
            {
                string[] codeParts = code.Split('|');
                code = codeParts[0];
                codeVerifier = codeParts[1];
            }
			// On the XBC path user-fetch errors are logged and rethrown so the catch below can
			// return the message; on the other path they are shown, and any exception is
			// swallowed.
			bool isXbc = !string.IsNullOrEmpty(codeVerifier);
			if (!Api.GetAccessTokenFromCode(code, codeVerifier))
			{
				return (isXbc) ? BriviRa.Xsplit.AddinFramework.Utils.ToJson(new XbcConfigTokenObject() { token = BriviRa.Xsplit.AddinFramework.Utils.ToJson(Api.AccessTokenInstance) }) : null;
			}

            try
            {
                doPostAuthProc(!isXbc, isXbc);
            }
            catch (Exception ex)
            {
                if (isXbc)
                {
					return BriviRa.Xsplit.AddinFramework.Utils.ToJson(new XbcConfigTokenObject()
					{ 
						token = BriviRa.Xsplit.AddinFramework.Utils.ToJson(new Api.AccessToken() { message = ex.Message }),
						username = Username,
						storageId = BriviRa.Xsplit.AddinFramework.Utils.ToJson(new StorageIdObj()
						{
							userId = User == null ? null : User.user_id.ToString(),
							username = Username
						})
                    });
                }
            }

            // Reaching here with a verifier means the post-auth steps finished without throwing.
            if (!string.IsNullOrEmpty(codeVerifier))
            {
                return BriviRa.Xsplit.AddinFramework.Utils.ToJson(new XbcConfigTokenObject()
                {
                    token = BriviRa.Xsplit.AddinFramework.Utils.ToJson(Api.AccessTokenInstance),
                    username = Username,
					storageId = BriviRa.Xsplit.AddinFramework.Utils.ToJson(new StorageIdObj()
					{
						userId = User == null ? null : User.user_id.ToString(),
						username = Username
					})
                });
            }


            // Unlike the XBC branch, the token field here holds only the access_token string, not
            // the serialized token object.
            if (User != null && !string.IsNullOrEmpty(User.name) && User.user_id != 0)
            {
                return BriviRa.Xsplit.AddinFramework.Utils.ToJson(new XbcConfigTokenObject()
                {
                    token = Api.AccessTokenInstance.access_token,
                    username = Username,
					storageId = BriviRa.Xsplit.AddinFramework.Utils.ToJson(new StorageIdObj()
					{
						userId = User.user_id.ToString(),
						username = Username
					})
                });
            }

            return null;
        }

        /// <summary>
        /// Storage id returned to the host and parsed back in GetTokenDetails3.
        /// </summary>
        [Serializable]
        private class StorageIdObj
        {
            public string userId;
            public string username;
        }

        /// <summary>
        /// The id should be StorageIdObj JSON. When it parses with both fields, the saved token
        /// loads and the fetched user's id matches, the live access token is returned with that id.
        /// Every other case, including an id that isn't valid JSON, goes to the base
        /// implementation.
        /// </summary>
        public override string GetTokenDetails3(string id)
		{
            // userId and username
            if (string.IsNullOrEmpty(id))
            {
                return base.GetTokenDetails3(id);
            }

        	StorageIdObj storageData = null;
            try
            {
                storageData = BriviRa.Xsplit.AddinFramework.Utils.FromJson<StorageIdObj>(id);
            }
            catch  {
                //..for compatibility
            }

            if (storageData != null && !string.IsNullOrEmpty(storageData.username) && !string.IsNullOrEmpty(storageData.userId))
            {
                // An empty Channel is created if needed so LoadTokenInfoAsNeeded has a username
                // source.
                if (Channel == null)
                {
                    Channel = new Channel();
                }

                LoadTokenInfoAsNeeded();

                if (HasAuthToken && getUser(false, false))
                {
                    if (User.user_id.ToString() == storageData.userId)
                    {
                        //all check out, results in sending this to add new
                        return BriviRa.Xsplit.AddinFramework.Utils.ToJson(new XbcConfigTokenObject()
                        {
                            token = Api.AccessTokenInstance.access_token,
                            username = Username,
							storageId = id
                        });
                    }
                }
            }

            return base.GetTokenDetails3(id);
        }

        /// <summary>
        /// Clearing both usernames first makes setUserInfoToChannel take the fetched user's name
        /// instead of comparing it with a stale one and dropping the token; the token is saved
        /// last.
        /// </summary>
        private void doPostAuthProc(bool showErrorOnApiException = true, bool throwApiException = false)
        {
            Channel.Username = Username = null;
            getUser(showErrorOnApiException, throwApiException);
            setUserInfoToChannel();
            SaveTokenInfo();
        }

        /// <summary>
        /// Needs User to be loaded. A missing Channel is taken from the parent or cloned from the
        /// defaults. If the channel already names a different user than the API reports, the token
        /// is cleared locally without remote revocation and saved.
        /// </summary>
        private void setUserInfoToChannel()
        {
            if (Channel == null)
            {
                Channel = _parent.Channel ?? (_parent.Channel = _parent.ChannelDefaultsInt.Clone());
            }

            if (string.IsNullOrEmpty(Channel.Username))
            {
                Channel.Username = User.name;
            }
            else
            {
                if (Channel.Username != User.name)
                {
                    DeauthorizeAndSave(false);
                }
            }

            if (string.IsNullOrEmpty(Username))
            {
                Username = Channel.Username;
            }
        }

        public Api.User User { get; private set; }

        internal bool GetUserAsNeeded(bool showErrorOnApiException = true)
        {
            if (HasAuthToken && getUser(showErrorOnApiException))
            {
                setUserInfoToChannel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// If the API throws ApiException, User keeps its earlier value, so this can still return
        /// true from a previous fetch unless throwApiException rethrows.
        /// </summary>
        private bool getUser(bool showErrorOnApiException = true, bool throwApiException = false)
        {
            try
            {
                User = Api.GetUser(false);
            }
            catch (ApiException ex)
            {
                if (showErrorOnApiException)
                {
                    _parent.ShowError(string.Format(_parent.GetLocalizedText("msgGetUsers_APIError"), string.Format("{1}{1}{0}{1}{1}", ex.Message, Environment.NewLine)));
                }
                else
                {
                    BriviRa.Xsplit.AddinFramework.Utils.LogException(ex, "Get-user had an error", "", "");
                }
                if (throwApiException)
                {
                    throw;
                }
            }

            return User != null;
        }

        /// <summary>
        /// All five fields go to the current profile; with no token object each is stored as null.
        /// </summary>
        internal void SaveTokenInfo()
        {
            string access_token = null, expires_in = null, refresh_token = null, scope = null, token_type = null;

            var token = Api.AccessTokenInstance;
            if (token != null)
            {
                access_token = token.access_token;
                expires_in = token.expires_in;
                refresh_token = token.refresh_token;
                scope = token.scope;
                token_type = token.token_type;
            }

            Utility.WriteToDebugView(string.Format("Saving {0} token for user: {1}", Props.ServiceName, Channel == null ? null : Channel.Username));
            setProfileData("access_token", access_token, null);
            setProfileData("expires_in", expires_in, null);
            setProfileData("refresh_token", refresh_token, null);
            setProfileData("scope", scope, null);
            setProfileData("token_type", token_type, null);
        }

        internal void LoadTokenInfoAsNeeded(bool isAdding = false)
        {
            bool tokenCheckedAndSucceeded, tokenExpired;
            LoadTokenInfoAsNeeded(out tokenCheckedAndSucceeded, out tokenExpired, isAdding);
        }

        /// <summary>
        /// With isAdding any held token is cleared and nothing is loaded, so a new channel starts
        /// unauthorized. Otherwise loading is skipped when a token is held and the channel's
        /// username equals the loaded user's name, which includes both being null. The profile
        /// token is applied only if both access and refresh tokens exist, and then checked by
        /// CheckToken, whose outcome fills the out parameters.
        /// </summary>
        internal void LoadTokenInfoAsNeeded(out bool tokenCheckedAndSucceeded, out bool tokenExpired, bool isAdding = false)
        {
            tokenCheckedAndSucceeded = tokenExpired = false;

            // When adding new or if has auth token and is already set for current username, don't load from profile
            if (isAdding)
            {
                if (HasAuthToken)
                {
                    Api.ClearAccessToken();
                }
                return;
            }

            // Also adopts the parent's channel as Channel when none is set.
            var channel = Channel ?? (Channel = _parent.Channel);
            var username = channel == null ? null : channel.Username;
            if (HasAuthToken)
            {
                if (username == (User == null ? null : User.name))
                {
                    return;
                }
            }

            Utility.WriteToDebugView(string.Format("Loading {0} token for user: {1}", Props.ServiceName, username));
            var access_token = getProfileData<string>("access_token", null);
            var refresh_token = getProfileData<string>("refresh_token", null);
            if (!string.IsNullOrEmpty(access_token) && !string.IsNullOrEmpty(refresh_token))
            {
                var expires_in = getProfileData<string>("expires_in", null);
                var scope = getProfileData<string>("scope", null);
                var token_type = getProfileData<string>("token_type", null);

                Api.SetAccessToken(access_token, refresh_token, expires_in, scope, token_type);
                tokenCheckedAndSucceeded = CheckToken(out tokenExpired);
            }
        }

        /// <summary>
        /// Null token info clears the token and returns false. An "Unauthorized" error, compared
        /// case-insensitively, is answered with a refresh that receives the expiry flag. Otherwise
        /// success comes from IsSuccessful and expiry from the data. An ApiException is written
        /// out, clears the token and returns false.
        /// </summary>
        internal bool CheckToken(out bool expired)
        {
            expired = false;
            Api.TokenInfo tokenInfo = null;
            try
            {
                tokenInfo = Api.GetTokenInfo(false);

                if (tokenInfo == null)
                {
                    // maybe Unauthenticated
                    Api.ClearAccessToken();
                    return false;
                }

                if ("Unauthorized".Equals(tokenInfo.ErrorMessage, StringComparison.InvariantCultureIgnoreCase))
                {
                    return RefreshAuthTokenAsNeeded(tokenInfo.data.IsExpired);
                }

                expired = tokenInfo.data.IsExpired;
                return tokenInfo.IsSuccessful;
            }
            catch (ApiException ex)
            {
                Utility.WriteException(ex);
                Api.ClearAccessToken();
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when no user can be loaded or the livestream request fails or lists nothing,
        /// otherwise the first livestream's viewer_count. After an "Unauthorized" response it
        /// retries once, only if CheckToken reports a valid, unexpired token.
        /// </summary>
        internal int GetViewerCount()
        {
            bool userLoaded = User != null || GetUserAsNeeded(false);

            if (!userLoaded)
            {
                bool expired;
                // This second attempt validates the token first, so an expired token stops here
                // instead of requesting the user again.
                userLoaded = HasAuthToken && CheckToken(out expired) && !expired && (User != null || GetUserAsNeeded(false));
            }

            int viewerCount = -1;
            if (userLoaded)
            {
                var resp = Api.GetLivestreams(User.user_id);
                if ("Unauthorized".Equals(resp.ErrorMessage, StringComparison.InvariantCultureIgnoreCase) && CheckToken(out bool expired) && !expired)
                {
                    resp = Api.GetLivestreams(User.user_id);
                }

                if (resp.IsSuccessful)
                {
                    var livestreams = resp.data;
                    if (livestreams != null && livestreams.Count > 0)
                    {
                        viewerCount = livestreams[0].viewer_count;
                    }
                }
            }
            return viewerCount;
        }
        
        /// <summary>
        /// Returns null if the API throws ApiException, otherwise the category's name.
        /// </summary>
        internal string GetCategory(string id)
        {
            Api.Category result;
            try
            {
                result = Api.GetCategory(id);
            }
            catch (ApiException ex)
            {
                BriviRa.Xsplit.AddinFramework.Utils.LogException(ex);
                return null;
            }
            return result.name;
        }

        /// <summary>
        /// Null means the request threw ApiException, as distinct from a search with no matches.
        /// </summary>
        internal IEnumerable<Api.Category> GetCategories(string searchString, int? page = null)
        {
            IEnumerable<Api.Category> search;
            try
            {
                search = Api.GetCategories(searchString, page);
            }
            catch (ApiException ex)
            {
                BriviRa.Xsplit.AddinFramework.Utils.LogException(ex);
                return null;
            }

            return search;
        }

        /// <summary>
        /// On an API error the user is asked with OK/Cancel; choosing OK lets GetRtmp start the
        /// stream with the remote info unpatched, while Cancel stops the start.
        /// </summary>
        private DialogResult patchChannel(string streamTitle, string categoryId, IEnumerable<string> tags)
        {
            try
            {
                Api.PatchChannel(streamTitle, categoryId, tags);
            }
            catch (ApiException ex)
            {
                var mainform = (Form)_parent.Host.CallFunction2("getmainform");
                return _parent.ShowError(mainform,
                    string.Format(_parent.GetLocalizedText("msgPatchChannels_APIError"), ex.Message),
                    Channel.DisplayName, MessageBoxButtons.OKCancel, extraData: "convert=1");
            }
            return DialogResult.OK;
        }
        #endregion
        /// <summary>
        /// JSON shape of StreamInfo; alwaysUseThisInfo is never set here and is read only as input
        /// to Resolve alongside streamInfoMode.
        /// </summary>
        private class PrestreamParams
        {
            public string title { get; set; }
            public string categoryId { get; set; }
            public string streamInfoMode { get; set; }
            public bool alwaysUseThisInfo { get; set; }
            public IEnumerable<string> tags { get; set; }
        }
    }
}
