// Stand-in for the host's XSplit.ControlLibrary.SkinForm: the host's skinned dialog base, here a
// plain WinForms form.
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public class SkinForm : Form
    {
    }
}
