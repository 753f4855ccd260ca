using System;
using System.Windows.Forms;

namespace BriviRa.Xsplit.AddinFramework.Classes
{
    /// <summary>
    /// Shows the wait cursor until disposed.
    /// </summary>
    public sealed class WaitCursorBackground : IDisposable
    {
        readonly Cursor previous = Cursor.Current;

        public WaitCursorBackground() { Cursor.Current = Cursors.WaitCursor; }

        public void Dispose() { Cursor.Current = previous; }
    }
}
