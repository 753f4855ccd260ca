using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using BriviRa.Xsplit.AddinFramework;

namespace LimelightNetworks {
	/// <summary>
	/// The Limelight output's settings: push address, stream name, user and password. The push
	/// address is kept where Auth reads it, extra/params@pushFmsUrl in ExtraPropsXml.
	/// </summary>
	public class Props : ChannelPropsForm1 {
		public static string ServiceName = "LimelightNetworks";
		public static string MenuName = "Limelight Networks";
		public static Bitmap ServiceIcon = new Bitmap(16, 16);

		public Props (ChannelPropsArgs args) {
			_serviceName = ServiceName;
			Host = args.AddinHost;
			Channel = args.Channel;
			StreamAuth = new Auth(Host);
			// The user and password rows join the output group, below the push address and stream name.
			foreach (Control c in new Control[] { lblLiveUsername, txtUsername, lblLivePassword, txtPassword }) {
				c.Top += 130;
				grpChannelCustom.Controls.Add(c);
			}
			grpChannelCustom.Height += 52;
		}

		protected override void SetChannelToUi () {
			base.SetChannelToUi();
			txtRtmpUrl.Text = Utils.LoadExtraPropsXml(Channel.ExtraPropsXml).SelectSingleNode("extra/params").GetXmlValueDef("pushFmsUrl", "");
		}

		protected override void SetChannelFromUi () {
			base.SetChannelFromUi();
			Channel.Username = txtUsername.Text.Trim();
			Channel.Password = txtPassword.Text;
			XmlDocument doc = Utils.LoadExtraPropsXml(Channel.ExtraPropsXml);
			XmlNode node = doc.SelectSingleNode("extra/params") ?? doc.DocumentElement.AppendChild(doc.CreateElement("params"));
			Utils.SetAttribute(doc, node, "pushFmsUrl", txtRtmpUrl.Text.Trim());
			Channel.ExtraPropsXml = doc.OuterXml;
		}
	}
}
