using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Runs a test's window work with a WinForms synchronization context, as the host's main
    /// thread has; message boxes are answered and their texts kept.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// The texts of the message boxes shown during the current Run; each box is answered
        /// with its default button as soon as it shows.
        /// </summary>
        public static readonly List<string> Messages = new List<string>();

        public static void Run(Action body)
        {
            var before = Application.OpenForms.Cast<Form>().ToList();
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Messages.Clear();
            var boxes = new System.Windows.Forms.Timer { Interval = 50 };
            boxes.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.OfType<XSplit.ControlLibrary.frmMessageBox>().Where(f => f.Visible).ToList())
                {
                    Messages.Add(box.Controls.Find("message", true)[0].Text);
                    box.AcceptButton.PerformClick();
                }
            };
            boxes.Start();
            try
            {
                body();
            }
            finally
            {
                boxes.Dispose();
                foreach (var form in Application.OpenForms.Cast<Form>().Except(before).ToList())
                    form.Dispose();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Acts once on the first visible form of type T (that is ready, when ready is given), on
        /// this UI thread.
        /// </summary>
        public static void WhenShown<T>(Action<T> act, Func<T, bool> ready = null) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (ready == null || ready(f)));
                if (form == null) return;
                timer.Stop();
                timer.Dispose();
                act(form);
            };
            timer.Start();
        }

        /// <summary>
        /// Raises the control's Click as a person's click would.
        /// </summary>
        public static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// The form's control kept in the field of that name (its designer's name).
        /// </summary>
        public static T Find<T>(Control parent, string name) where T : Control
        {
            for (var type = parent.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (field != null)
                    return (T)field.GetValue(parent);
            }
            return (T)parent.Controls.Find(name, true).First();
        }
    }
}
