using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalbeRa.Tests
{
    /// <summary>
    /// Shows a window on the one message-loop thread of the test run, as Application.Run does in
    /// the program, so its awaits come back to that thread. Under Mono the awaits of a window on
    /// a second loop thread never came back, so all windows share one.
    /// </summary>
    internal sealed class WindowThread : IDisposable
    {
        private static readonly Lazy<Control> Loop = new Lazy<Control>(() =>
        {
            Control invoker = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                invoker = new Control();
                invoker.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return invoker;
        });

        private Form _form;

        internal WindowThread(Func<Form> create)
        {
            var shown = new ManualResetEventSlim();
            Loop.Value.Invoke((Action)(() =>
            {
                _form = create();
                _form.Shown += delegate { shown.Set(); };
                _form.Show();
            }));
            if (!shown.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("The window was not shown.");
        }

        internal Form Form { get { return _form; } }

        internal T Invoke<T>(Func<T> action)
        {
            return (T)_form.Invoke(action);
        }

        internal Task Run(Func<Task> action)
        {
            return Invoke(action);
        }

        /// <summary>The first control of the window that matches, or null.</summary>
        internal T Find<T>(Func<T, bool> match) where T : Control
        {
            return Invoke(() => All(_form).OfType<T>().FirstOrDefault(match));
        }

        /// <summary>Waits until the condition, read on the window's thread, holds.</summary>
        internal void WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!Invoke(condition))
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("The window did not reach the expected state.");
                Thread.Sleep(100);
            }
        }

        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control nested in All(child)) yield return nested;
            }
        }

        public void Dispose()
        {
            _form.Invoke((Action)(() =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(item => item != _form).ToList()) open.Close();
                _form.Close();
            }));
        }
    }
}
