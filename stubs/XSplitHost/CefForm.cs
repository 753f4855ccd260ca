// Stand-in for the host's XSplit.ControlLibrary.CefForm, a window with the embedded browser. The
// browser is a renderer that isn't here: MakeSimpleInstance shows the page's name and the title
// as text.
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public class CefForm : Form
    {
        readonly Label page = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

        public CefForm()
        {
            Controls.Add(page);
        }

        /// <summary>
        /// Sizes the window; a null left or top keeps the form's own position.
        /// </summary>
        public virtual void SetInitSize(int? left, int? top, int ClientWidth, int ClientHeight)
        {
            ClientSize = new System.Drawing.Size(ClientWidth, ClientHeight);
            if (left != null && top != null)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new System.Drawing.Point(left.Value, top.Value);
            }
        }

        /// <summary>
        /// Shows one of the host's own pages, with no plug-in callbacks, under a title.
        /// </summary>
        public void MakeSimpleInstance(string page, string title)
        {
            this.page.Text = title + "\r\n" + page;
        }
    }
}
