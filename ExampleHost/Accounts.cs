/*
 * Keeps the host's sign-in accounts in one list, loaded once on first use from a file encrypted
 * for the current Windows user and rewritten in full after each store. Lookups and stores match an
 * account by service and user id, and they lock the list while they use it. A store replaces any
 * entry with the same pair. The picker lists one service's accounts in a modal dialog and returns
 * the chosen user id, or whatever its authorizeNew callback returns for the extra last row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using BriviRa.Xsplit.AddinFramework;

namespace ExampleHost
{
    /// <summary>
    /// The host's central account store (X Live keeps its accounts here): the accounts of every
    /// service, kept encrypted for the user in %LOCALAPPDATA%/ExampleHost/accounts.dat so that
    /// they survive a restart, and the picker that lists a service's accounts.
    /// </summary>
    partial class MainForm : IAuthAccountHost, IAuthAccountRefreshHost
    {
        static readonly string AccountsPath = Path.Combine(Path.GetDirectoryName(Output.FilePath), "accounts.dat");
        List<AuthAccountDetails> accounts;

        /// <summary>
        /// Reads the file only while the backing list is still null; later calls return that same
        /// list, which the other members also lock on. With no file the list starts empty. The
        /// casts of needsReauth, issuedUtc and expiresUtc need those attributes to be present, and
        /// SaveAccounts always writes them.
        /// </summary>
        List<AuthAccountDetails> Accounts
        {
            get
            {
                if (accounts != null)
                    return accounts;
                accounts = new List<AuthAccountDetails>();
                if (File.Exists(AccountsPath))
                {
                    // CurrentUser scope means only the same Windows user can decrypt the bytes
                    // back into the UTF-8 XML that SaveAccounts wrote.
                    var xml = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(AccountsPath), null, DataProtectionScope.CurrentUser));
                    accounts.AddRange(XDocument.Parse(xml).Root.Elements("account").Select(e => new AuthAccountDetails
                    {
                        Service = (string)e.Attribute("service"), UserId = (string)e.Attribute("userId"), Username = (string)e.Attribute("username"),
                        DisplayName = (string)e.Attribute("displayName"), AccessToken = (string)e.Attribute("accessToken"), RefreshToken = (string)e.Attribute("refreshToken"),
                        AvatarUrl = (string)e.Attribute("avatarUrl"), NeedsReauth = (bool)e.Attribute("needsReauth"), IssuedUtc = (DateTime)e.Attribute("issuedUtc"),
                        ExpiresUtc = (DateTime)e.Attribute("expiresUtc"), Scopes = (string)e.Attribute("scopes")
                    }));
                }
                return accounts;
            }
        }

        /// <summary>
        /// Rewrites the whole file from every account. Null optional fields are written as empty
        /// strings, so they reload as "" rather than null. Service and userId are written as given,
        /// and an XAttribute does not accept a null value.
        /// </summary>
        void SaveAccounts()
        {
            var xml = new XElement("accounts", Accounts.Select(a => new XElement("account",
                new XAttribute("service", a.Service), new XAttribute("userId", a.UserId), new XAttribute("username", a.Username ?? ""),
                new XAttribute("displayName", a.DisplayName ?? ""), new XAttribute("accessToken", a.AccessToken ?? ""), new XAttribute("refreshToken", a.RefreshToken ?? ""),
                new XAttribute("avatarUrl", a.AvatarUrl ?? ""), new XAttribute("needsReauth", a.NeedsReauth), new XAttribute("issuedUtc", a.IssuedUtc),
                new XAttribute("expiresUtc", a.ExpiresUtc), new XAttribute("scopes", a.Scopes ?? "")))).ToString();
            // Creates the folder in case the outputs file has not been saved yet.
            Directory.CreateDirectory(Path.GetDirectoryName(AccountsPath));
            File.WriteAllBytes(AccountsPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(xml), null, DataProtectionScope.CurrentUser));
        }

        public AuthAccountDetails GetAuthAccountDetails(string service, string userId)
        {
            lock (Accounts)
                return Accounts.FirstOrDefault(a => a.Service == service && a.UserId == userId);
        }

        public bool StoreAuthAccountDetails(string service, string userId, string username, string displayName, string accessToken,
            string refreshToken, string avatarUrl, bool needsReauth, DateTime issuedUtc, DateTime expiresUtc, string scopes)
        {
            lock (Accounts)
            {
                // Removing first keeps one entry per service and user id. The new entry goes to
                // the end of the list, so it also moves to the end of the picker's rows.
                Accounts.RemoveAll(a => a.Service == service && a.UserId == userId);
                Accounts.Add(new AuthAccountDetails { Service = service, UserId = userId, Username = username, DisplayName = displayName, AccessToken = accessToken,
                    RefreshToken = refreshToken, AvatarUrl = avatarUrl, NeedsReauth = needsReauth, IssuedUtc = issuedUtc, ExpiresUtc = expiresUtc, Scopes = scopes });
                SaveAccounts();
            }
            Log(string.Format("Account stored: {0} @{1}{2}", service, username, needsReauth ? " (needs authorizing again)" : ""));
            return true;
        }

        /// <summary>
        /// The service's stored accounts and "Authorize new account"; the latter signs in a new
        /// one from within the picker.
        /// </summary>
        public string ShowAuthAccountPicker(string service, string selectedUserId, Func<object, string> authorizeNew)
        {
            using (var dialog = new Form { Text = "Accounts: " + service, Size = new Size(420, 300), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var list = new ListBox { Left = 10, Top = 10, Width = 385, Height = 200 };
                // A copy taken under the lock. Row indexes below mine.Count match its accounts,
                // and row mine.Count is "Authorize new account".
                List<AuthAccountDetails> mine;
                lock (Accounts)
                    mine = Accounts.Where(a => a.Service == service).ToList();
                foreach (var a in mine)
                    list.Items.Add("@" + a.Username + " (" + a.DisplayName + ")" + (a.NeedsReauth ? " - authorize again" : ""));
                list.Items.Add("Authorize new account");
                // FindIndex gives -1 for a null or unknown selectedUserId, and Math.Max turns that
                // into 0: the first account, or the authorize row when there are none. With two
                // accounts and the second one's id, row 1 is selected.
                list.SelectedIndex = Math.Max(0, mine.FindIndex(a => a.UserId == selectedUserId));
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 239, Top = 222 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 320, Top = 222 };
                dialog.Controls.AddRange(new Control[] { list, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                string chosen = null;
                // The handler runs before ShowDialog returns, so authorizeNew gets the still open
                // picker as its owner. Whatever it returns, null included, becomes the result once
                // the dialog closes with OK.
                ok.Click += (s, e) => chosen = list.SelectedIndex < mine.Count ? mine[list.SelectedIndex].UserId : authorizeNew(dialog);
                list.DoubleClick += (s, e) => ok.PerformClick();
                // Cancel, Escape or closing the window gives null.
                return dialog.ShowDialog(this) == DialogResult.OK ? chosen : null;
            }
        }
    }
}
