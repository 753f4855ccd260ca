using System;

namespace BriviRa.Xsplit.AddinFramework
{
    public class ChannelList
    {
        /// <summary>
        /// The signed-in host user whose outputs are listed; it names the per-user data folders.
        /// </summary>
        public static string UserMail { get; set; } = Environment.UserName;
    }
}
