using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Runs a test's window work on its own UI thread (with a WinForms synchronization context, as
    /// the host's main thread has), and answers modal dialogs once they are shown.
    /// </summary>
    static class Ui
    {
        static Control marshal;

        /// <summary>
        /// Mono's WinForms keeps to one UI thread, so every test's window work runs on the same
        /// one, started on first use.
        /// </summary>
        static Control Marshal()
        {
            lock (typeof(Ui))
            {
                if (marshal != null) return marshal;
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    marshal = new Control();
                    marshal.CreateControl();
                    var handle = marshal.Handle;
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true, Name = "test UI" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
                return marshal;
            }
        }

        /// <summary>
        /// The texts of the message boxes shown during the current Run; each box is answered
        /// with its default button as soon as it shows.
        /// </summary>
        public static readonly List<string> Messages = new List<string>();

        public static void Run(Action body, int timeoutMs = 60000)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            Marshal().BeginInvoke(new Action(() =>
            {
                Messages.Clear();
                var boxes = new System.Windows.Forms.Timer { Interval = 50 };
                boxes.Tick += (s, e) =>
                {
                    foreach (var box in Application.OpenForms.OfType<XSplit.ControlLibrary.frmMessageBox>().Where(f => f.Visible).ToList())
                    {
                        Messages.Add(box.Message);
                        box.AcceptButton.PerformClick();
                    }
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        Messages.Add("MessageBox: " + string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)));
                        box.Close();
                    }
                };
                boxes.Start();
                try { body(); }
                catch (Exception e) { error = e; }
                finally
                {
                    boxes.Dispose();
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                        form.Dispose();
                    done.Set();
                }
            }));
            if (!done.Wait(timeoutMs))
                throw new TimeoutException("The UI work did not finish.");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Acts once on the first visible form of type T, on this UI thread.
        /// </summary>
        public static void WhenShown<T>(Action<T> act) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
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
