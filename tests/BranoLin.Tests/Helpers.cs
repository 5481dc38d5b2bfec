/*
 * Shared setup for the tests. Env points %WinDir% at a temp folder and puts stubs/bin at the front
 * of PATH in its static constructor, so this takes effect as soon as any Env member is touched.
 * Engine runs a collection until its callback fires and reads the zip it wrote. Ui runs windows on
 * an STA thread and pumps their messages. Dialogs answers modal boxes from a timer on that same
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VeldaLin;
using Xunit;

// The engine redirects Console while it collects, and the tests share registry keys.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BranoLin.Tests
{
    /// <summary>
    /// The machine the tests run on: a temp folder as %WinDir%, the stand-ins of Windows tools
    /// first on PATH, and a fresh temp folder for each test's packages.
    /// </summary>
    static class Env
    {
        /// <summary>
        /// The static constructor sets this as %WinDir%, so the engine's Windows folders resolve
        /// inside temp.
        /// </summary>
        public static readonly string WinDir = Path.Combine(Path.GetTempPath(), "branolin-windir");
        public static readonly string AppDataLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalleTro", "Logs");
        /// <summary>
        /// Elevation is judged from the user name alone: true only for root.
        /// </summary>
        public static readonly bool Elevated = Environment.UserName == "root";

        static Env()
        {
            Environment.SetEnvironmentVariable("WinDir", WinDir);
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the first folder that holds stubs/bin.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "bin")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "branolin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes a file (its folders too) for the engine to find, and returns its path.
        /// </summary>
        public static string MakeFile(string path, DateTime? written = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "test data " + Path.GetFileName(path));
            // The write time lets a test place a file before or after the collection start; the
            // default is now.
            File.SetLastWriteTime(path, written ?? DateTime.Now);
            return path;
        }

        public static void Remove(params string[] paths)
        {
            foreach (string path in paths)
            {
                // Each path may be a file or a folder. Folders are deleted recursively, and
                // missing paths are skipped.
                if (File.Exists(path)) File.Delete(path);
                else if (Directory.Exists(path)) Directory.Delete(path, true);
            }
        }
    }

    /// <summary>
    /// Runs the engine as the window drives it and reads the package it writes.
    /// </summary>
    static class Engine
    {
        /// <summary>
        /// Blocks until the completion callback fires (at most two minutes), calls Cleanup, then
        /// lists the zip entries. reported and result pass on the callback's path and code.
        /// </summary>
        public static List<string> Collect(uint filter, DateTime start, string package, out string reported, out uint result)
        {
            CVeldaLin engine = new CVeldaLin();
            ManualResetEvent done = new ManualResetEvent(false);
            string path = null;
            uint collected = 0;
            engine.RegisterDelegateCompletionCallback((p, r) => { path = p; collected = r; done.Set(); });
            engine.SetObjectsToCollect(filter);
            engine.SetStartTime(start);
            // Collect only starts the work; the callback is the only sign that it has ended.
            Assert.True(engine.Collect(package));
            Assert.True(done.WaitOne(120000), "no completion");
            engine.Cleanup();
            reported = path;
            result = collected;
            return Entries(package);
        }

        public static List<string> Collect(uint filter, string package)
        {
            string reported;
            uint result;
            return Collect(filter, DateTime.Today.AddDays(-7), package, out reported, out result);
        }

        public static List<string> Entries(string package)
        {
            using (ZipArchive zip = ZipFile.OpenRead(package))
            {
                return zip.Entries.Select(e => e.FullName).ToList();
            }
        }

        /// <summary>
        /// Reads one entry as text. The name uses '/' as stored in the zip, as in "Web Updater/Web
        /// Updater.reg.txt".
        /// </summary>
        public static string Read(string package, string entry)
        {
            using (ZipArchive zip = ZipFile.OpenRead(package))
            using (StreamReader reader = new StreamReader(zip.GetEntry(entry).Open()))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Drives windows on a thread of their own, and answers the modal boxes they open.
    /// </summary>
    static class Ui
    {
        public static void Run(Action body)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
            });
            // Windows Forms needs a single-threaded apartment, so the body runs on its own STA
            // thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                // Rethrows on the test thread, keeping the window thread's exception as the inner
                // exception.
                throw new TargetInvocationException(error.Message, error);
            }
        }

        public static bool Pump(Func<bool> done, int ms = 60000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 20 ms while pumping messages. The result is done() after the loop, so a
            // timeout gives false.
            while (!done() && watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        public static void Pump(int ms)
        {
            // The condition is never true, so this pumps for the full time.
            Pump(() => false, ms);
        }

        public static T Find<T>(Control form, string name) where T : Control
        {
            // Searches nested controls too, and throws if no control has that name.
            return (T)form.Controls.Find(name, true)[0];
        }

        public static string Status(Form form)
        {
            return Find<StatusStrip>(form, "statusStrip").Items[0].Text;
        }

        public static string Text(string id)
        {
            return VeldaLin.Resources.BranoLinLang.ResourceManager.GetString(id);
        }

        public static VeldaLin.BranoLin Open(string file = "", uint filter = uint.MaxValue, DateTime? start = null, bool silent = false, bool embedded = false)
        {
            DateTime dt = start ?? DateTimePicker.MinimumDateTime;
            // maxOnly is false here, and the last argument is true, as in Program.CreateForm.
            VeldaLin.BranoLin form = new VeldaLin.BranoLin(ref file, filter, ref dt, silent, embedded, false, true);
            form.Show();
            // A short pump lets the form finish loading before the test looks at it.
            Pump(300);
            return form;
        }

        public static T Field<T>(object obj, string name)
        {
            // Reads a non-public instance field by name; if the field does not exist, this throws.
            return (T)obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
        }
    }

    /// <summary>
    /// Answers each message box with the given result and records its text. Other modal
    /// windows go to the given handler.
    /// </summary>
    sealed class Dialogs : IDisposable
    {
        public readonly List<string> Texts = new List<string>();
        private readonly System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();

        public Dialogs(Func<string, DialogResult> answer, Action<Form> other = null)
        {
            // A Windows Forms timer ticks on its creating thread while that thread pumps messages,
            // for example inside a modal box or Ui.Pump.
            m_timer.Interval = 150;
            m_timer.Tick += (s, e) =>
            {
                // The list is copied first because answering a box closes it, which changes
                // OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Any form with a non-public msgbox_text field is treated as a message box.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // A DialogResult of None means the box is still unanswered, so each box is
                    // recorded and answered only once.
                    if (text != null && form.Visible && form.DialogResult == DialogResult.None)
                    {
                        Texts.Add((string)text.GetValue(form));
                        form.DialogResult = answer((string)text.GetValue(form));
                    }
                    else if (other != null && form.Modal)
                    {
                        other(form);
                    }
                }
            };
            m_timer.Start();
        }

        public Dialogs(DialogResult answer) : this(t => answer) { }

        public void Dispose()
        {
            m_timer.Dispose();
        }
    }
}
