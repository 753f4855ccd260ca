/*
 * Negotiates RTMP publishing credentials for a channel whose push URL is read from its
 * extra-properties XML, then sets the channel's share link, buffer time and share notice. On newer
 * medialib versions it only hands the username and password to the RTMP config. Otherwise it runs
 * up to three bandwidth-test connections through the host, each waiting until a callback signals.
 * The callback reads the server's rejection text and sets flags and a nonce that CheckRtmp checks
 * between steps. Extension helpers find "value" elements in the RTMP command XML by attribute
 * filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using BriviRa.StreamingSdk;
using BriviRa.Xsplit.AddinFramework;
using XSplit.ControlLibrary.Extensions;

namespace LimelightNetworks {
	class Auth : StreamAuth {
		IAddinHost host;
		/// <summary>
		/// These flags and the nonce are written by OnRtmpCmdRecv while a bandwidth test runs and
		/// read by CheckRtmp once startBwTest returns.
		/// </summary>
		bool llAuthFailed,
				llDoSecondAuth,
				llDoThirdAuth,
				llIsBwtStarted;
		string llNonce,
					llShortname,
					llSubaccount;
		/// <summary>
		/// Created for each bandwidth test and disposed after it, so it is null between tests; the
		/// callback sets it to end the wait.
		/// </summary>
		ManualResetEventSlim llmre;
		string llStreamName,
					 llRtmpUrl;

		public Auth (IAddinHost Host) {
			host = Host;
		}

		public override bool CheckRtmp () {
			bool onRtmpCmdReceived = false;

			XmlDocument extraPropsXml = Utils.LoadExtraPropsXml(Channel.ExtraPropsXml);
			XmlNode pushFmsUrlNode = extraPropsXml.SelectSingleNode("extra/params");
			// The trimmed pushFmsUrl, or empty, goes to both the channel and llRtmpUrl so GetRtmp
			// can return it later.
			Channel.RtmpUrl = llRtmpUrl = BriviRa.Xsplit.AddinFramework.Utils.GetXmlValueDef(pushFmsUrlNode, "pushFmsUrl", "").Trim();

			if (string.IsNullOrEmpty(Channel.StreamName))
				Channel.StreamName = Channel.StreamChannel;
			llStreamName = Channel.StreamName;
			
			// The host's version string must parse as a Version, or the constructor throws;
			// passing either threshold takes the credentials-only branch.
			Version medialibVersion = new Version(host.GetProperty("medialibversion"));
			if (medialibVersion >= new Version("2.0.2116.1203") || medialibVersion >= new Version("2.0.2104.1202")) {
				// On XSplit 2.8 and above, medialibs supports Limelight authentication.
				// We will just configure RTMP_USER and RTMP_PWD here.
				Channel.SetRtmpConfig(Channel.RtmpConfig.RtmpConfig_Username, Channel.Username);
				Channel.SetRtmpConfig(Channel.RtmpConfig.RtmpConfig_Password, Channel.Password);
				onRtmpCmdReceived = true;
			} else {
				// Each step runs only if the previous callback asked for it. Success needs the
				// third step to run without a failure flag, so a plain Connect.Success on the
				// first try still returns false.
				llStartAuth();
				if (llDoSecondAuth) llSecondAuth();
				if (llDoThirdAuth) {
					llThirdAuth(llNonce);
					onRtmpCmdReceived = !llAuthFailed;
				}
			}

			return onRtmpCmdReceived;
		}

		public override bool GetRtmp (StartStreamArgs streamArgs) {
			bool baseResult = base.GetRtmp(streamArgs);
			if (baseResult && !streamArgs.Cancel) {
				bool broadcastSettingsEnableCopyLink = false;
				string xml = host.GetProperty("settings");
				var doc = new XmlDocument();
				ChannelProps f = streamArgs.formToBeDisposed as ChannelProps;
				try {
					doc.LoadXml(xml);
					// Defaults to "1". Empty counts as enabled, and any other value must parse to
					// a non-zero int: "0" or "yes" gives false, "2" gives true.
					string valueFromXmlDoc = doc.SelectSingleNode("xmlsettings/Broadcaster/General/configuration/other").GetXmlValueDef("enableCopyLink", "1");
					if (string.IsNullOrEmpty(valueFromXmlDoc)) {
						broadcastSettingsEnableCopyLink = true;
					} else {
						int intEnableCopyLink;
						broadcastSettingsEnableCopyLink = int.TryParse(valueFromXmlDoc, out intEnableCopyLink) && intEnableCopyLink != 0;
					}
				} catch {
					// If loading or reading the settings throws, the URL and stream name joined by
					// "+" are copied to the clipboard on the form's thread, retrying 15 times at
					// 400 ms; clipboard errors are ignored.
					f.BeginInvokeIfRequired(() => {
						try {
							//copy rtmp url and stream key to clipboard
							Clipboard.SetDataObject(streamArgs.RtmpUrl + "+" + streamArgs.StreamName, true, 15, 400);
						} catch {
							; //do nothing
						}
					});
					broadcastSettingsEnableCopyLink = true;
				}
				streamArgs.ShareLinkNotificationMessage = f.GetLocalizedText(broadcastSettingsEnableCopyLink ? "label1BroadcastShare" : "label1BroadcastShare1");
			}

			return baseResult;
		}

		public override bool GetRtmp (out string rtmpUrl, out string streamName) {
			// The out values are the URL and stream name saved by CheckRtmp, and they are filled
			// in even when authentication did not succeed.
			bool onRtmpCmdReceived = CheckRtmp();

			streamName = llStreamName;
			rtmpUrl = llRtmpUrl;

			if (onRtmpCmdReceived) {
				int maxBufferTime;
				// Normalizes BufferTime: an unparseable value becomes "0".
				int.TryParse(Channel.BufferTime, out maxBufferTime);
				Channel.BufferTime = maxBufferTime.ToString();

				StringBuilder link = new StringBuilder(GetConfig("config/link", "url", "%rtmpUrl%+%streamName%"));
				link.Replace("%rtmpUrl%", rtmpUrl);
				link.Replace("%streamName%", streamName);

				if (!string.IsNullOrEmpty(Channel.MaxBitrate) && !string.IsNullOrEmpty(Channel.BufferSize)) {
					decimal buffersize, maxbitrate;   //bufferSize/maxBitrate is the time required to fill the buffer completely
					// A "k" suffix is stripped first; "3000k" over "2500k" gives 1.2, rounded to
					// one decimal. The result replaces the normalized value only when both numbers
					// are positive.
					decimal.TryParse(Channel.BufferSize.Replace("k", ""), out buffersize);
					decimal.TryParse(Channel.MaxBitrate.Replace("k", ""), out maxbitrate);

					if (buffersize > 0 && maxbitrate > 0) {
						Channel.BufferTime = Convert.ToString(Math.Round(buffersize / maxbitrate, 1));
					}
				}

				this.ShareLink = Channel.Link = link.ToString();

				Channel.SetRtmpConfig("rtmp_args", "inline");
			}

			return onRtmpCmdReceived;
		}

		public override Dictionary<string, string> GetChannels () {
			// Add our own stream name to the array (if our stream name is not empty) so that medialibs can see it in the playback tab.
			Dictionary<string, string> ret = base.GetChannels();
			if (Channel != null && !string.IsNullOrEmpty(Channel.StreamName))
				ret.Add(Channel.StreamName, Channel.StreamName);

			return ret;
		}

		private void llStartAuth () {
			string rtmpUrl = Channel.RtmpUrl;
			int rtmpAppIdx = rtmpUrl.IndexOf("/", rtmpUrl.IndexOf("://") + 4);
			int queryStartIdx = rtmpUrl.IndexOf("?", rtmpAppIdx + 1);
			int nonceStartIdx = -1;

			this.llShortname = rtmpUrl.Substring(rtmpAppIdx + 1, (queryStartIdx > -1 ? queryStartIdx : rtmpUrl.Length) - rtmpAppIdx - 1);
			this.llSubaccount = nonceStartIdx > -1 ? rtmpUrl.Substring(nonceStartIdx + 1) : "_definst_";

			UriBuilder b = new UriBuilder(rtmpUrl);
			// No slash is added when the URL ends in "?" after a path that already ends in one.
			b.Path += nonceStartIdx == -1 ? (queryStartIdx == rtmpUrl.Length - 1 && b.Path.EndsWith("/") ? llSubaccount : "/" + llSubaccount) : "";
			b.Query = "";

			Channel.PreferredRtmpUrl = b.ToString();
			// The first test connects without credentials; a 403 reply that mentions authmod
			// triggers the second step.
			startBwTest(Channel);
		}

		private void llSecondAuth () {
			// The query added here depends on the first step having cleared the query, so "?"
			// begins a new one.
			Channel.PreferredRtmpUrl += "?authmod=llnw" + "&user=" + Channel.Username;
			startBwTest(Channel);
		}

		private void llThirdAuth (string nonce) {
			byte[] cnonceBytes = new byte[4];
			using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
				rng.GetBytes(cnonceBytes);
			// The client nonce is 8 hex digits from 4 random bytes. The count nc is fixed at
			// "00000001".
			string cnonce = BitConverter.ToUInt32(cnonceBytes, 0).ToString("x8");
			string nc = 1.ToString("x8");          // we only supports auth attempt #1 ;
			string s1 = Channel.Username + ":" + "live" + ":" + Channel.Password;
			// The second hash covers the publish path, for example "publish:/app/_definst_".
			string s2 = "publish:/" + llShortname + "/" + llSubaccount;

			using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider()) {
				Func<string, string> doMd5 = (s) => BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();

				// Lowercase hex MD5 of the credentials hash, nonce, nc, cnonce, "auth" and the
				// path hash, joined by colons. It is appended to the query from the second step.
				string response = doMd5(doMd5(s1) + ":" + nonce + ":" + nc + ":" + cnonce + ":" + "auth" + ":" + doMd5(s2));
				Channel.PreferredRtmpUrl += "&nonce=" + nonce + "&nc=" + nc + "&cnonce=" + cnonce + "&response=" + response;
			}

			startBwTest(Channel);
		}

		private void startBwTest (Channel channel) {
			if (llmre != null)
				llmre.Dispose();

			try {
				llmre = new ManualResetEventSlim(false);
				llIsBwtStarted = (bool) host.CallFunction2("startbwtest", new StartStreamArgs() { Channel = channel }, new Action<string>(OnRtmpCmdRecv));
				while(!llmre.Wait(200) && !Utils.DoEvents() && llIsBwtStarted) ;
				stopBwTest();
			}
			finally {
				llmre.Dispose();
				llmre = null;
			}
		}

		private void stopBwTest () {
			// Calls stopbwtest only for a started test, and clears the flag so a second call does
			// nothing.
			if (llIsBwtStarted) {
				host.CallFunction2("stopbwtest");
				llIsBwtStarted = false;
			}
		}

		private void OnRtmpCmdRecv (string cmd) {
			XElement 	infoNode = null;
			XAttribute infoValue = null;
			// Reads the "name=code" attribute of the last "value" element with "type=3"; a command
			// without one is ignored.
			if (XDocument.Parse(cmd).TryGetRtmpCmdNode(out infoNode, "type=3") && infoNode.TryGetRtmpCmdValue(out infoValue, "name=code")) {
				string code = infoValue.Value;
				if (code == "NetConnection.Connect.Rejected") {
					if (infoNode.TryGetRtmpCmdValue(out infoValue, "name=description")) {
						string description = infoValue.Value;
						if (description.Contains("code=403 need auth")) {	// First auth/read failed...
							if (description.Contains("authmod")) {
								llDoSecondAuth = true;
								llmre.Set();
							}
						} else if (description.Contains("?reason=needauth")) {	// Second auth/announce/publish failed...
							if (description.Contains("&nonce=")) {
								// The nonce is everything after "&nonce=" (7 characters) to the
								// end of the description.
								llNonce = description.Substring(description.IndexOf("&nonce=") + 7);
								llDoThirdAuth = true;
								llmre.Set();
							}
						} else {
							// Any other rejection with a description marks failure, so CheckRtmp
							// returns false.
							llAuthFailed = true;
							llmre.Set();
						}
					}
				} else if (code == "NetConnection.Connect.Success") {
					// Success sets the event without setting a flag, so no further step runs.
					llmre.Set();
				}
			}
		}
	}

	static class Extensions {
		// since we will enumerate the attributes and match the value in one pass, and
		// we only need to call this function at most 3 times, we may just leave the attribute
		// parsing here.
		public static bool TryGetRtmpCmdValue (this XContainer root, out XAttribute attribute, params string[] attFilters) {
			attribute = null;
			XElement node;
			bool ret = root.TryGetRtmpCmdNode(out node, attFilters);
			if (ret)
				attribute = node.Attribute("value");
			return ret;
		}

		public static bool TryGetRtmpCmdNode (this XContainer root, out XElement node, params string[] attFilters) {
			node = null;
			IEnumerable<XElement> descendants = root.Descendants();
			if (descendants == null)
				return false;
			if (attFilters.Length == 0) {
				// With no filters, the first descendant of any name is returned.
				node = descendants.FirstOrDefault();
			} else {
				try {
					node = descendants.LastOrDefault(e => {
						bool match = e.Name.LocalName.Equals("value", StringComparison.InvariantCultureIgnoreCase);

						if (match)
							foreach (string att in attFilters) {
								string[] name_val = att.Split(new char[] { '=' }, 2);
								// Each filter splits at its first "=", so "name=code" matches a
								// "name" attribute equal to "code", ignoring case. A missing
								// attribute throws, and the catch then fails the whole search.
								match = e.Attribute(name_val[0]).Value.Equals(name_val[1], StringComparison.InvariantCultureIgnoreCase);
								if (!match)
									break;
							}

						return match;
					});
				}
				catch {
					return false;
				}
			}
			return node != null;
		}
	}
}
