using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DrariLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrariLix.Tests
{
    /// <summary>
    /// Runs the real Form1 on the message loop of one window thread that all the tests share, in a
    /// working folder of the test's own (the ini file and the stand-in's port link live there),
    /// and drives it through Invoke. One thread for every window, because Mono's X11 driver lets a
    /// thread's loop read the window events of another thread's controls, which the cross-thread
    /// check below then refuses.
    /// </summary>
    public sealed class FormHost : IDisposable
    {
        public static readonly string Root;
        private static Control ui;
        public Form1 Form;

        public FormHost(string ipAddr = "127.0.0.1")
        {
            File.WriteAllText("dorribex_cmder.ini", "[DORRIBEX]\nIPADDR=" + ipAddr + "\n");
            ManualResetEvent shown = new ManualResetEvent(false);
            ui.BeginInvoke(new Action(() =>
            {
                Form = new Form1();
                Form.Shown += (s, e) => shown.Set();
                Form.Show();
            }));
            Assert.True(shown.WaitOne(20000), "the window did not open");
        }

        static FormHost()
        {
            // As on Windows under a debugger: a control touched from a thread other than its own throws.
            Control.CheckForIllegalCrossThreadCalls = true;
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Root, "src")))
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Root, "tests", "work")).FullName;
            ManualResetEvent ready = new ManualResetEvent(false);
            Control pump = null;
            Thread thread = new Thread(() =>
            {
                pump = new Control();
                pump.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            ui = pump;
        }

        public T Get<T>(string name) where T : Control
        {
            return (T)Do(() => Form.Controls.Find(name, true).Single());
        }

        /// <summary>Runs f on the window's thread; a window that stays busy fails the test.</summary>
        public T Do<T>(Func<T> f)
        {
            if (!Form.InvokeRequired)
                return f();
            IAsyncResult r = Form.BeginInvoke(f);
            Assert.True(r.AsyncWaitHandle.WaitOne(20000), "the window does not answer");
            return (T)Form.EndInvoke(r);
        }

        public void Do(Action a)
        {
            Do(() => { a(); return 0; });
        }

        public string Text(string name)
        {
            return Do(() => Form.Controls.Find(name, true).Single().Text);
        }

        public void Click(string name)
        {
            Button b = Get<Button>(name);
            Form.BeginInvoke(new Action(b.PerformClick));
        }

        /// <summary>Calls a control's protected On... method, so that its wired handlers run.</summary>
        public void Raise(string name, string method, EventArgs e)
        {
            Control c = Get<Control>(name);
            Do(() => c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e }));
        }

        public static void WaitFor(Func<bool> cond, int ms = 15000)
        {
            for (int t = 0; !cond(); t += 50)
            {
                Assert.True(t < ms, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits for a message box, closes it and gives its text.</summary>
        public string CloseMessageBox()
        {
            Form box = null;
            WaitFor(() => (box = Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form))) != null);
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            box.Invoke(new Action(box.Close));
            return text;
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
                Do(Form.Close);
        }
    }
}
