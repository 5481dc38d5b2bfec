/*
 * Checks the window at the points where it starts. These are Ui.Open with stored settings, the
 * Select All and Clear All buttons, Program.CreateForm with a command line, and the static
 * CBranoLinEntry calls used by a hosting process. All UI work runs inside Ui.Run, and every test
 * closes its form before leaving. Bad command lines are detected by CreateForm returning null,
 * while a Dialogs scope records the text of each message box that is shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using VeldaLin;
using Xunit;

namespace BranoLin.Tests
{
    /// <summary>
    /// The start: the window as it opens, its selection buttons, the command line and the entry
    /// for a hosting process.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void WindowOpensWithTextsStoredCategoriesAndSuggestedName()
        {
            // Two bits are stored before the window opens; they come back as the second and third
            // items checked, indices 1 and 2.
            new CVeldaLin().SetObjectsToCollect(0x02000000 | 0x04000000);
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\JalleTro Inc\Diagnostics Utility", "MRU", "");
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open();
                Assert.Equal(Ui.Text("IDS_APP_TITLE"), form.Text);
                Assert.Equal(Ui.Text("IDS_COLLECT"), Ui.Find<Button>(form, "buttonCollect").Text);
                Assert.Equal(Ui.Text("IDS_PACKAGE_NAME"), Ui.Find<Label>(form, "labelPackagePath").Text);
                // Before any collection has run, the status strip shows the help text.
                Assert.Equal(Ui.Text("IDS_COLLECTION_HELP"), Ui.Status(form));
                CheckedListBox list = Ui.Find<CheckedListBox>(form, "checkedListBox");
                Assert.Equal(new[] { "Application", "Driver", "System" }, list.Items.Cast<string>());
                Assert.Equal(new[] { 1, 2 }, list.CheckedIndices.Cast<int>());
                Assert.NotEmpty(Ui.Find<TextBox>(form, "textBoxPackagePath").Text);
                // Cancel stays disabled until a collection is running.
                Assert.False(Ui.Find<Button>(form, "buttonCancel").Enabled);
                form.Close();
            });
        }

        [Fact]
        public void SelectAllAndClearAllSetEveryCheckAndTheButtons()
        {
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open("/tmp/selection.zip", 0x01000000);
                CheckedListBox list = Ui.Find<CheckedListBox>(form, "checkedListBox");
                Button all = Ui.Find<Button>(form, "buttonSelectAll"), none = Ui.Find<Button>(form, "buttonClearAll"), collect = Ui.Find<Button>(form, "buttonCollect");
                // Select All checks all three items and disables itself, while enabling Clear All
                // and Collect.
                all.PerformClick();
                Assert.Equal(3, list.CheckedIndices.Count);
                Assert.False(all.Enabled);
                Assert.True(none.Enabled && collect.Enabled);
                // Clear All does the reverse: with nothing checked, Collect is disabled as well.
                none.PerformClick();
                Assert.Empty(list.CheckedIndices.Cast<int>());
                Assert.False(none.Enabled || collect.Enabled);
                Assert.True(all.Enabled);
                form.Close();
            });
        }

        [Fact]
        public void CollectIntoMissingFolderShowsInvalidPathAndStartsNothing()
        {
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open("/no/such/folder/pkg.zip", 0x01000000);
                // The folder check comes before any work. The status shows the invalid path text,
                // Cancel stays disabled and no file is created.
                Ui.Find<Button>(form, "buttonCollect").PerformClick();
                Assert.Equal(Ui.Text("IDS_ERR_INVALID_PATH"), Ui.Status(form));
                Assert.False(Ui.Find<Button>(form, "buttonCancel").Enabled);
                Assert.False(File.Exists("/no/such/folder/pkg.zip"));
                form.Close();
            });
        }

        [Fact]
        public void CommandLineReachesTheFormAndBadInputGivesItsMessage()
        {
            Ui.Run(() =>
            {
                // The switches cover embedding, a filter, a start date for the date picker and a
                // trailing package path. The filter 2000000 checks only index 1, the same item
                // that bit 0x02000000 checked in the first test.
                VeldaLin.BranoLin form = Program.CreateForm(new[] { "/embedded", "/filter:2000000", "/start:2026-01-15", "/tmp/cmdline.zip" });
                form.Show();
                // Pumping for a while lets the shown form finish loading before its controls are
                // read.
                Ui.Pump(300);
                Assert.Equal("/tmp/cmdline.zip", Ui.Find<TextBox>(form, "textBoxPackagePath").Text);
                Assert.Equal(new[] { 1 }, Ui.Find<CheckedListBox>(form, "checkedListBox").CheckedIndices.Cast<int>());
                Assert.Equal(new DateTime(2026, 1, 15), Ui.Find<DateTimePicker>(form, "dateTimePicker").Value.Date);
                // Both private flags are read by reflection; only /embedded is given among the
                // flag switches, yet both come out true.
                Assert.True(Ui.Field<bool>(form, "m_bEmbedded") && Ui.Field<bool>(form, "m_bCsLoader"));
                form.Close();

                // Each rejected command line shows one message box, answered OK, and CreateForm
                // returns null. boxes.Texts keeps the messages in call order.
                using (Dialogs boxes = new Dialogs(DialogResult.OK))
                {
                    Assert.Null(Program.CreateForm(new[] { "/bogus" }));
                    Assert.Null(Program.CreateForm(new[] { "/filter:xyz" }));
                    Assert.Null(Program.CreateForm(new[] { "/start:not-a-date" }));
                    // A path ending in a separator names a folder and is refused as a file path.
                    // Two paths are refused as an invalid command line.
                    Assert.Null(Program.CreateForm(new[] { "/tmp/folder/" }));
                    Assert.Null(Program.CreateForm(new[] { "/tmp/a.zip", "/tmp/b.zip" }));
                    Assert.Equal(new[] { "IDS_INVALID_CMDLINE", "IDS_INVALID_FILTER", "IDS_INVALID_DATETIME", "IDS_INVALID_FILEPATH", "IDS_INVALID_CMDLINE" }.Select(Ui.Text), boxes.Texts);
                }
            });
        }

        [Fact]
        public void EntryLaunchesBringsToFrontAndShutsDown()
        {
            bool shown = false;
            Ui.Run(() =>
            {
                // LaunchBranoLin only returns after shutdown, as the check after it shows, so the
                // checks must run from a timer tick inside that loop.
                Timer timer = new Timer();
                timer.Interval = 500;
                timer.Tick += (s, e) =>
                {
                    // Stopping first keeps the tick from running a second time against a disposed
                    // window.
                    timer.Stop();
                    Form form = Application.OpenForms.OfType<VeldaLin.BranoLin>().Single(f => !f.IsDisposed);
                    form.WindowState = FormWindowState.Minimized;
                    // ShowBranoLin has to make a minimised window visible and normal again.
                    CBranoLinEntry.ShowBranoLin();
                    shown = form.Visible && form.WindowState == FormWindowState.Normal;
                    // Shutting down from inside the tick ends LaunchBranoLin; afterwards no
                    // undisposed window of this type is left open.
                    CBranoLinEntry.ShutdownBranoLin();
                };
                timer.Start();
                CBranoLinEntry.LaunchBranoLin();
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is VeldaLin.BranoLin && !f.IsDisposed);
            });
            Assert.True(shown);
        }
    }
}
