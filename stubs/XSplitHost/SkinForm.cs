// Stand-in for the host's XSplit.ControlLibrary.SkinForm (the host's skinned dialog base): a plain
// WinForms Form.
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public class SkinForm : Form
    {
    }
}
