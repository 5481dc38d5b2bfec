/*
 * Drives the window the way a user would, through forms made by Ui.Open or Program.CreateForm
 * inside Ui.Run. It checks status texts, button states, message boxes, stored registry values and
 * the packages written. Dialogs scopes answer every message box with a fixed result or with a
 * function of its text, and they record the texts in order; Ui.Pump runs the message loop for a
 * time or until a condition holds. Helpers create slow input files, so that a collection is still
 * running when Cancel or Close is tried. Other helpers record status changes and read the engine's
 * logging-restore flag by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VeldaLin;
using Xunit;

namespace BranoLin.Tests
{
    /// <summary>
    /// The window's jobs as a user drives them, through the form as the program creates it.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Registry key where the window keeps the MRU path and its X and Y position, read back by
        /// several tests below.
        /// </summary>
        const string AppKey = @"HKEY_CURRENT_USER\SOFTWARE\JalleTro Inc\Diagnostics Utility";

        /// <summary>
        /// Fills the {0} of a resource text with a file name, the way the message boxes show it.
        /// </summary>
        static string Format(string id, string name)
        {
            return string.Format(Ui.Text(id), name);
        }

        /// <summary>
        /// Enough files that collecting them runs a while: Watcher logs, or dial-up phone books.
        /// </summary>
        static string[] SlowInputs(string folder = null, string name = "Watcher_slow_{0}.log")
        {
            // Defaults to the Watcher log folder that a collection picks up.
            folder = folder ?? Env.AppDataLogs;
            // The fixed seed gives the same bytes on every run. Random bytes barely compress, so
            // zipping 400 files of 64 KB, 25 MB in all, takes noticeable time.
            Random random = new Random(1);
            byte[] data = new byte[64 * 1024];
            // ToArray forces the lazy Select, so every file exists before the caller starts
            // collecting.
            return Enumerable.Range(0, 400).Select(i =>
            {
                random.NextBytes(data);
                string path = Path.Combine(folder, string.Format(name, i));
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(path, data);
                return path;
            }).ToArray();
        }

        /// <summary>
        /// Whether the engine of the form will put the original logging levels back.
        /// </summary>
        static bool RestoresLogging(Form form)
        {
            // Reflection walks from the form's private m_iEngine field to its m_TBDLoggingCU
            // object and reads RestoreOnExit from it.
            return ((CTBDLogging)Ui.Field<object>(Ui.Field<object>(form, "m_iEngine"), "m_TBDLoggingCU")).RestoreOnExit;
        }

        static List<string> Statuses(Form form)
        {
            // Only texts set after this call are recorded, because the handler is attached to the
            // first status item's TextChanged here.
            List<string> seen = new List<string>();
            ToolStripItem label = Ui.Find<StatusStrip>(form, "statusStrip").Items[0];
            label.TextChanged += (s, e) => seen.Add(label.Text);
            return seen;
        }

        [Fact]
        public void CollectShowsProgressThenFinishedAndThePromptAndFailureShowsFailInfo()
        {
            string dir = Env.NewDir(), package = Path.Combine(dir, "collect.zip");
            // A Watcher log placed in the logs folder must end up in the package under "Watcher/".
            string watcher = Env.MakeFile(Path.Combine(Env.AppDataLogs, "Watcher_collect.log"));
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open(package, 0x01000000);
                List<string> seen = Statuses(form);
                using (Dialogs boxes = new Dialogs(DialogResult.No))
                {
                    Ui.Find<Button>(form, "buttonCollect").PerformClick();
                    // Right after the click the collection runs in the background: Cancel is
                    // enabled and the path box is disabled.
                    Assert.True(Ui.Find<Button>(form, "buttonCancel").Enabled);
                    Assert.False(Ui.Find<TextBox>(form, "textBoxPackagePath").Enabled);
                    // Waits for the success prompt, which is answered No.
                    Assert.True(Ui.Pump(() => boxes.Texts.Count == 1));
                    Assert.Equal(Format("IDS_SUCCESS_INFO", "collect.zip"), boxes.Texts[0]);
                    Assert.Contains(seen, s => s.Contains("Watcher_collect.log --> Watcher"));
                    // Progress comes asynchronously and may still arrive after the completion.
                    Assert.Contains(Ui.Text("IDS_COLLECTION_FINISHED"), seen);
                    // Completion enables the inputs again and disables Cancel.
                    Assert.True(Ui.Find<TextBox>(form, "textBoxPackagePath").Enabled && Ui.Find<Button>(form, "buttonCollect").Enabled);
                    Assert.False(Ui.Find<Button>(form, "buttonCancel").Enabled);

                    // A failed collection reports the engine log with no result.
                    ThreadPool.QueueUserWorkItem(o => form.OnCompletion("/tmp/VeldaLin.log", 0));
                    Assert.True(Ui.Pump(() => boxes.Texts.Count == 2));
                    Assert.Equal(Format("IDS_FAIL_INFO", "VeldaLin.log"), boxes.Texts[1]);
                    Assert.Equal(Ui.Text("IDS_COLLECTION_FAILED"), Ui.Status(form));
                }
                form.Close();
            });
            // The Watcher log shows up in the package under its category folder.
            Assert.Contains("Watcher/Watcher_collect.log", Engine.Entries(package));
            Env.Remove(watcher, dir);
        }

        [Fact]
        public void PathCleanupFoldsSeparatorsAddsZipAndStoresTheMru()
        {
            string dir = Env.NewDir();
            Ui.Run(() =>
            {
                // Cleanup folds the three backslashes into one and drops the space before a
                // separator. It then appends .zip, so the box ends up holding
                // "/no/such\folder\pkg.zip".
                VeldaLin.BranoLin form = Ui.Open("/no/such\\\\\\folder \\pkg", 0x01000000);
                TextBox path = Ui.Find<TextBox>(form, "textBoxPackagePath");
                // The folder does not exist, so only the text cleanup is checked here.
                Ui.Find<Button>(form, "buttonCollect").PerformClick();
                Assert.Equal("/no/such\\folder\\pkg.zip", path.Text);

                // A name without extension in an existing folder is collected as "mru.zip".
                path.Text = Path.Combine(dir, "mru");
                using (Dialogs boxes = new Dialogs(DialogResult.No))
                {
                    Ui.Find<Button>(form, "buttonCollect").PerformClick();
                    Assert.True(Ui.Pump(() => boxes.Texts.Count == 1));
                }
                form.Close();
                // After this collection, the MRU value holds the cleaned path, extension included.
                Assert.Equal(Path.Combine(dir, "mru.zip"), Registry.GetValue(AppKey, "MRU", null));

                // Opened with no path, the window fills the box from MRU.
                form = Ui.Open();
                Assert.Equal(Path.Combine(dir, "mru.zip"), Ui.Find<TextBox>(form, "textBoxPackagePath").Text);
                form.Close();
            });
            Env.Remove(dir);
        }

        [Fact]
        public void ExistingPackageAsksFirstUnlessPickedWithBrowseOnce()
        {
            string dir = Env.NewDir(), package = Path.Combine(dir, "over.zip");
            File.WriteAllText(package, "old");
            string confirm = Format("IDS_CONFIRM_OVERWRITE", "over.zip"), success = Format("IDS_SUCCESS_INFO", "over.zip");
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open(package, 0x01000000);
                Button collect = Ui.Find<Button>(form, "buttonCollect");
                List<Form> saved = new List<Form>();
                // Mono's own "replace?" question of the Save dialog is answered Yes.
                using (Dialogs boxes = new Dialogs(t => t == confirm || t == success ? DialogResult.No : DialogResult.Yes, f =>
                {
                    Button save = f.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Save");
                    if (save != null && !saved.Contains(f))
                    {
                        saved.Add(f);
                        f.BeginInvoke(new MethodInvoker(save.PerformClick));
                    }
                }))
                {
                    // Answering No to the overwrite question leaves the old file in place and
                    // starts nothing.
                    collect.PerformClick();
                    Assert.Equal(new[] { confirm }, boxes.Texts);
                    Assert.Equal("old", File.ReadAllText(package));
                    Assert.False(Ui.Find<Button>(form, "buttonCancel").Enabled);

                    // Choosing the file with Browse counts as the overwrite answer for the next
                    // Collect only. The second Collect runs without asking, and the third asks
                    // again.
                    Ui.Find<Button>(form, "buttonBrowse").PerformClick();
                    Assert.Single(saved);
                    boxes.Texts.Clear();
                    collect.PerformClick();
                    Assert.True(Ui.Pump(() => boxes.Texts.Contains(success)));
                    Assert.DoesNotContain(confirm, boxes.Texts);

                    boxes.Texts.Clear();
                    collect.PerformClick();
                    Assert.Equal(new[] { confirm }, boxes.Texts);
                }
                form.Close();
            });
            // The file now holds a collected package instead of the old text.
            Assert.Contains("Dot NET Info/Dot NET Info.reg.txt", Engine.Entries(package));
            Env.Remove(dir);
        }

        [Fact]
        public void CancelShowsCancelledEnablesInputsAndRemovesThePackage()
        {
            string dir = Env.NewDir(), package = Path.Combine(dir, "cancel.zip");
            string[] inputs = SlowInputs();
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open(package, 0x01000000);
                List<string> seen = Statuses(form);
                Ui.Find<Button>(form, "buttonCollect").PerformClick();
                // Pumping lets the collection get under way over the slow inputs before Cancel is
                // pressed.
                Ui.Pump(300);
                Assert.True(Ui.Find<Button>(form, "buttonCancel").Enabled);
                Ui.Find<Button>(form, "buttonCancel").PerformClick();
                Ui.Pump(500);
                // Progress texts contain " --> " and may still arrive after the cancel, so the
                // check uses the last status that is not progress.
                Assert.Equal(Ui.Text("IDS_COLLECTION_CANCELLED"), seen.Last(s => !s.Contains(" --> ")));
                Assert.True(Ui.Find<TextBox>(form, "textBoxPackagePath").Enabled && Ui.Find<Button>(form, "buttonCollect").Enabled);
                form.Close();
            });
            // Cancelling removes the partial package.
            Assert.False(File.Exists(package));
            Env.Remove(inputs);
            Env.Remove(dir);
        }

        [Fact]
        public void FutureDateIsSetBackToTodayAndTheGivenDateIsCollectedFrom()
        {
            string dir = Env.NewDir(), package = Path.Combine(dir, "date.zip");
            DateTime start = DateTime.Today.AddDays(-4);
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open(package, 0x01000000);
                List<string> seen = Statuses(form);
                DateTimePicker picker = Ui.Find<DateTimePicker>(form, "dateTimePicker");
                // Setting a date three days ahead is turned back to today at once, and the status
                // explains why.
                picker.Value = DateTime.Today.AddDays(3);
                Assert.Equal(DateTime.Today, picker.Value.Date);
                Assert.Contains(Ui.Text("IDS_FUTURE_DATE"), seen);
                picker.Value = start;
                using (Dialogs boxes = new Dialogs(DialogResult.No))
                {
                    Ui.Find<Button>(form, "buttonCollect").PerformClick();
                    Assert.True(Ui.Pump(() => boxes.Texts.Count == 1));
                }
                form.Close();
            });
            // The log records the start time in the "G" format, the general date with long time.
            Assert.Contains("Time = " + start.ToString("G"), Engine.Read(package, "VeldaLin.log"));
            Env.Remove(dir);
        }

        [Fact]
        public void MinimiseGoesToTheTrayAndDoubleClickRestores()
        {
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open("/tmp/tray.zip", 0x01000000);
                NotifyIcon icon = Ui.Field<NotifyIcon>(form, "notifyIcon");
                form.WindowState = FormWindowState.Minimized;
                // Minimising moves the window to the tray. The icon may appear only after some
                // message processing, so the check pumps with a longer limit.
                Assert.True(Ui.Pump(() => icon.Visible, 5000), "no tray icon");
                Assert.False(form.ShowInTaskbar);
                Assert.Equal(Ui.Text("IDS_BALLOON_TEXT"), icon.BalloonTipText);
                // NotifyIcon offers no public way to raise a double-click, so its protected
                // OnDoubleClick is invoked by reflection.
                typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icon, new object[] { EventArgs.Empty });
                Assert.True(Ui.Pump(() => !icon.Visible, 5000));
                Assert.True(form.ShowInTaskbar);
                Assert.Equal(FormWindowState.Normal, form.WindowState);
                form.Close();
            });
        }

        [Fact]
        public void CloseAsksWhileCollectingKeepsLoggingAndSavesThePosition()
        {
            string dir = Env.NewDir(), package = Path.Combine(dir, "close.zip");
            string[] inputs = SlowInputs();
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open(package, 0x01000000);
                Ui.Find<Button>(form, "buttonCollect").PerformClick();
                // Gives the slow collection time to start before Close is tried.
                Ui.Pump(300);
                using (Dialogs boxes = new Dialogs(DialogResult.No))
                {
                    // Closing during a collection asks first; No keeps the window open and the
                    // collection running.
                    form.Close();
                    Assert.Equal(new[] { Ui.Text("IDS_CLOSE_WARNING") }, boxes.Texts);
                }
                Assert.True(form.Visible && Ui.Find<Button>(form, "buttonCancel").Enabled);
                // The position set before the confirmed close is the one saved to X and Y.
                form.Location = new System.Drawing.Point(120, 90);
                using (Dialogs boxes = new Dialogs(DialogResult.Yes))
                {
                    form.Close();
                    Assert.Single(boxes.Texts);
                }
                Assert.True(form.IsDisposed);
                // After a confirmed close of a window that is not embedded, the engine does not
                // put the old logging levels back.
                Assert.False(RestoresLogging(form));
            });
            Assert.False(File.Exists(package));
            Assert.Equal(120, Registry.GetValue(AppKey, "X", null));
            Assert.Equal(90, Registry.GetValue(AppKey, "Y", null));

            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open();
                Assert.Equal(new System.Drawing.Point(120, 90), form.Location);
                form.Close();
                // An X far past the screen is pulled back, so the window ends one pixel inside the
                // right edge of the primary working area.
                Registry.SetValue(AppKey, "X", 100000, RegistryValueKind.DWord);
                form = Ui.Open();
                Assert.Equal(Screen.PrimaryScreen.WorkingArea.Right - form.Width - 1, form.Location.X);
                form.Close();
            });

            // An embedded close does not keep the change.
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open(embedded: true);
                form.Close();
                // Closing an embedded window disposes it and leaves the engine set to restore the
                // logging levels.
                Assert.True(form.IsDisposed && RestoresLogging(form));

                // A hosting process's window is only hidden, and keeps its position too.
                string file = "";
                DateTime start = DateTimePicker.MinimumDateTime;
                // The constructor is called directly, with an empty file and the picker's minimum
                // date passed by reference. Close only hides this form, so the test disposes it
                // itself.
                form = new VeldaLin.BranoLin(ref file, uint.MaxValue, ref start, false, false, false, false);
                form.Show();
                Ui.Pump(300);
                form.Location = new System.Drawing.Point(140, 70);
                form.Close();
                Assert.False(form.IsDisposed || form.Visible);
                form.Dispose();
            });
            // The hidden window's position is saved as well.
            Assert.Equal(140, Registry.GetValue(AppKey, "X", null));
            Env.Remove(inputs);
            Env.Remove(dir);
        }

        [Fact]
        public void SystemMenuCommandsShowAboutAndClearTheLogs()
        {
            List<string> about = new List<string>();
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open("/tmp/menu.zip", 0x01000000);
                // WndProc is protected, so it is invoked by reflection to deliver system commands
                // without going through the menu.
                MethodInfo wndProc = typeof(VeldaLin.BranoLin).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                using (new Dialogs(t => DialogResult.OK, f =>
                {
                    // Records the About form's title, control texts and whether the logo has an
                    // image, once only, and then closes it.
                    if (f is BranoLinAbout && about.Count == 0)
                    {
                        about.Add(f.Text);
                        about.AddRange(f.Controls.Cast<Control>().Select(c => c.Text));
                        about.Add((Ui.Find<PictureBox>(f, "pictureBoxLogo").Image != null).ToString());
                        f.Close();
                    }
                }))
                {
                    // 0x112 is the Windows system-command message; command 0x100 opens the About
                    // form inside the Dialogs scope.
                    wndProc.Invoke(form, new object[] { Message.Create(form.Handle, 0x112, (IntPtr)0x100, IntPtr.Zero) });
                }
                // Command 0x104 clears the logs in the background. Cancel stays disabled, and
                // Collect is enabled again once the finished text shows.
                wndProc.Invoke(form, new object[] { Message.Create(form.Handle, 0x112, (IntPtr)0x104, IntPtr.Zero) });
                Assert.False(Ui.Find<Button>(form, "buttonCancel").Enabled);
                Assert.True(Ui.Pump(() => Ui.Status(form) == Ui.Text("IDS_CLEARLOG_FINISHED"), 10000));
                Assert.True(Ui.Find<Button>(form, "buttonCollect").Enabled);
                form.Close();
            });
            Assert.Equal(Ui.Text("IDS_ABOUT_TITLE"), about[0]);
            // The About text is formatted with the version of the assembly that holds CVeldaLin.
            Assert.Contains(string.Format(Ui.Text("IDS_ABOUT_INFO"), typeof(CVeldaLin).Assembly.GetName().Version), about);
            Assert.Contains(Ui.Text("IDS_ABOUT_COPYRIGHT"), about);
            Assert.Contains(Ui.Text("IDS_ABOUT_OK"), about);
            Assert.Equal("True", about.Last());
        }

        [Fact]
        public void SilentStartCollectsWithTheGivenFilterFromTheTray()
        {
            string dir = Env.NewDir(), package = Path.Combine(dir, "silent.zip");
            // Phone books in the dial-up connections folder under AppData make the silent run slow
            // enough for the tray state to be seen.
            string[] pbks = SlowInputs(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Network", "Connections", "Pbk"), "silent_{0}.pbk");
            string watcher = Env.MakeFile(Path.Combine(Env.AppDataLogs, "Watcher_silent.log"));
            // A Watcher log exists and the stored selection picks it up. The package still lacks
            // it, which shows that /filter on the command line overrides the stored selection.
            new CVeldaLin().SetObjectsToCollect(0x01000000);
            bool tray = false;
            List<string> texts = null;
            try
            {
                Ui.Run(() =>
                {
                    VeldaLin.BranoLin form = Program.CreateForm(new[] { "/hide", "/filter:40000", package });
                    NotifyIcon icon = Ui.Field<NotifyIcon>(form, "notifyIcon");
                    using (Dialogs boxes = new Dialogs(DialogResult.No))
                    {
                        form.Show();
                        // tray is OR'ed on every pump, so it stays true if the window sat in the
                        // tray at any point before the success box.
                        Assert.True(Ui.Pump(() => { tray |= icon.Visible && !form.ShowInTaskbar; return boxes.Texts.Count == 1; }));
                        texts = boxes.Texts;
                    }
                    // After the prompt is answered, the window comes back from the tray to normal
                    // with a taskbar button.
                    Assert.True(Ui.Pump(() => form.WindowState == FormWindowState.Normal && form.ShowInTaskbar, 5000));
                    form.Close();

                    // Into a missing folder, the window leaves the tray and shows why.
                    form = Program.CreateForm(new[] { "/hide", Path.Combine(dir, "missing", "pkg") });
                    icon = Ui.Field<NotifyIcon>(form, "notifyIcon");
                    form.Show();
                    Assert.True(Ui.Pump(() => Ui.Status(form) == Ui.Text("IDS_ERR_INVALID_PATH"), 5000));
                    Ui.Pump(300);
                    Assert.True(form.Visible && form.ShowInTaskbar && !icon.Visible);
                    Assert.Equal(FormWindowState.Normal, form.WindowState);
                    form.Close();
                });
                Assert.True(tray);
                Assert.Equal(new[] { Format("IDS_SUCCESS_INFO", "silent.zip") }, texts);
                var entries = Engine.Entries(package);
                // The count is one entry per phone book under "DUN Settings/", plus the .NET info
                // and the log.
                Assert.Equal(pbks.Length + 2, entries.Count);
                Assert.Equal(new[] { "Dot NET Info/Dot NET Info.reg.txt", "VeldaLin.log" }, entries.Where(e => !e.StartsWith("DUN Settings/silent_")));
            }
            finally
            {
                Env.Remove(pbks);
                Env.Remove(watcher, dir);
            }
        }

        [Fact]
        public void MaxOnlyKeepsTheLoggingChangeAndEndsWithoutCollecting()
        {
            LoggingTests.Reset(1);
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Program.CreateForm(new[] { "/maxOnly", "/hide", "/embedded" });
                form.Show();
                // With /maxOnly the form ends by itself without collecting; pumping waits until it
                // is disposed.
                Assert.True(Ui.Pump(() => form.IsDisposed, 10000));
                Assert.False(RestoresLogging(form));
            });
            // The changed Watcher flags stay in place, and a value is kept in the backup key.
            Assert.Equal(-1, LoggingTests.Flags("Watcher"));
            Assert.Equal(5, Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\JalleTro\TBD Backup", "Watcher", null));
        }
    }
}
