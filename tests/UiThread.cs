using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Alreno.Tests
{
    /// <summary>
    /// Runs every test's UI work on one long-lived thread, pumps its messages while waiting, and
    /// closes the message boxes the program shows, keeping their texts.
    /// </summary>
    public static class UiThread
    {
        private static BlockingCollection<Action> work = new BlockingCollection<Action>();
        public static ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
        /// <summary>
        /// The button a message box is answered with.
        /// </summary>
        public static DialogResult Answer = DialogResult.OK;
        /// <summary>
        /// Run on the UI thread once a message box has been answered.
        /// </summary>
        public static Action Answered;

        static UiThread()
        {
            foreach (string old in Directory.GetDirectories(Path.GetTempPath(), "galneVex-*"))
                if (Directory.GetLastWriteTime(old) < DateTime.Now.AddMinutes(-10))
                    Directory.Delete(old, true);
            // As Main does once the libraries have loaded.
            Alreno.Classes.Media.AudioReader.RegisterClass();
            Alreno.Classes.Media.ImageReader.RegisterClass();
            Alreno.Classes.Media.VideoReader.RegisterClass();
            Alreno.Classes.Media.ASFReader.RegisterClass();
            Card();
            // Messages are pumped between tests too, so the program's worker threads that wait on
            // the UI thread can finish.
            Thread thread = new Thread(delegate()
            {
                for (;;)
                {
                    Action action;
                    if (work.TryTake(out action, 10))
                        action();
                    else
                        Application.DoEvents();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            Exception failure = null;
            ManualResetEvent done = new ManualResetEvent(false);
            Messages = new ConcurrentQueue<string>();
            work.Add(delegate
            {
                System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
                closer.Interval = 50;
                closer.Tick += delegate { CloseMessageBoxes(); };
                closer.Start();
                try { action(); }
                catch (Exception e) { failure = e; }
                finally { closer.Stop(); closer.Dispose(); Answer = DialogResult.OK; Answered = null; done.Set(); }
            });
            done.WaitOne();
            if (failure != null)
                throw new Exception(failure.Message, failure);
        }

        /// <summary>
        /// Pumps messages until the condition holds; false on time-out.
        /// </summary>
        public static bool Pump(Func<bool> until, int timeoutMs = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!until())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Application.DoEvents();
            return true;
        }

        public static void CloseMessageBoxes()
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.GetType().Name == "MessageBoxForm")
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Messages.Enqueue(text != null ? (string)text.GetValue(form) : form.Text);
                    form.DialogResult = Answer;
                    if (Answered != null)
                        Answered();
                    return;
                }
            }
        }

        public static string NextMessage(int timeoutMs = 20000)
        {
            string message = null;
            Pump(() => Messages.TryDequeue(out message), timeoutMs);
            return message;
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Invoke(target is Type ? null : target, args);
        }

        /// <summary>
        /// A new folder of the test's own; a later run removes it.
        /// </summary>
        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "galneVex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Picture(string folder, string name, Color color, int width = 64, int height = 48)
        {
            string path = Path.Combine(folder, name);
            using (Bitmap bmp = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(path, path.EndsWith(".jpg") ? ImageFormat.Jpeg : path.EndsWith(".bmp") ? ImageFormat.Bmp : ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Closes the forms the program registered, so each test starts from its first screen.
        /// </summary>
        public static void ResetForms()
        {
            System.Collections.Generic.List<Form> forms = (System.Collections.Generic.List<Form>)typeof(Alreno.Classes.UI.UIManager)
                .GetField("forms", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                // A player's worker threads end before its form goes.
                foreach (string worker in new[] { "playThread", "saveThread" })
                {
                    FieldInfo field = form.GetType().GetField(worker, BindingFlags.NonPublic | BindingFlags.Instance);
                    Thread thread = field != null ? (Thread)field.GetValue(form) : null;
                    if (thread != null)
                        Pump(() => !thread.IsAlive, 30000);
                }
                form.Dispose();
            }
            forms.Clear();
            Alreno.Classes.UI.UIManager.FormBack = null;
            // Forms gone from the screen no longer hear calls.
            ((System.Collections.IList)typeof(Microsoft.WindowsMobile.Status.SystemState)
                .GetField("states", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // Shared by every style screen; gone with the first one.
            if (Alreno.Controls.Ctl_SelectStyle.pHighlighter.IsDisposed)
                Alreno.Controls.Ctl_SelectStyle.pHighlighter = new PictureBox();
        }

        private static string card;

        /// <summary>
        /// A storage card of the tests' own, named in the card setting, holding the shipped styles
        /// under Program Files\galneVex\Styles.
        /// </summary>
        public static string Card()
        {
            if (card == null)
            {
                card = NewFolder();
                string styles = Path.Combine(card, "Program Files", "galneVex", "Styles");
                foreach (string file in Directory.GetFiles(Path.Combine(Alreno.Controls.Helper.ExecutingAssembly(), "Styles"), "*", SearchOption.AllDirectories))
                {
                    string target = styles + file.Substring(Path.Combine(Alreno.Controls.Helper.ExecutingAssembly(), "Styles").Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                Environment.SetEnvironmentVariable("GALNEVEX_CARDS", card);
            }
            return card;
        }

        /// <summary>
        /// Runs the program's Main until its first screen shows, and tells which screen it is.
        /// </summary>
        public static string Start()
        {
            ResetForms();
            string opened = null;
            System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer();
            watch.Interval = 100;
            watch.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Visible && form.GetType().Name != "MessageBoxForm")
                    {
                        opened = form.GetType().Name;
                        watch.Stop();
                        Application.Exit();
                        return;
                    }
                }
            };
            watch.Start();
            Call(typeof(Alreno.Forms.SelectMedia), "Main");
            watch.Dispose();
            ResetForms();
            return opened;
        }

        public static void ClearLicence()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\talmedor Technologies\galneVex", false);
        }
    }
}
