/*
 * Runs the program's own collection code end to end and checks what ends up on disk. One path goes
 * through the window: its suggested package name, and the zip that the Collect button writes into
 * the Documents folder. The other goes through Engine.Collect: each of these tests makes a fresh
 * folder with Env.NewDir, collects into a zip there with chosen filter bits, reads entries back
 * with Engine.Read and removes the folder at the end.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BranoLin.Tests
{
    /// <summary>
    /// The program's own code over the stand-ins of WMI, the Mobile Broadband API and the
    /// Windows tools.
    /// </summary>
    public class StandInTests
    {
        [Fact]
        public void WindowSuggestsMachineInfoNameThatCleanupPathPutsInDocuments()
        {
            // Emptying the stored MRU value makes the window fill the path box from its suggested
            // name rather than from a remembered path.
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\JalleTro Inc\Diagnostics Utility", "MRU", "");
            // Stores the selection the window loads when it opens, so that Collect has a category
            // checked.
            new VeldaLin.CVeldaLin().SetObjectsToCollect(0x01000000);
            string suggested = null, cleaned = null;
            Ui.Run(() =>
            {
                VeldaLin.BranoLin form = Ui.Open();
                TextBox path = Ui.Find<TextBox>(form, "textBoxPackagePath");
                suggested = path.Text;
                // Every message box inside this block is answered No, so the completion prompt
                // does not hold up the test.
                using (new Dialogs(DialogResult.No))
                {
                    // Clicking Collect first rewrites the box to the cleaned full path. Reading
                    // the box right after the click therefore captures that path while the
                    // collection is still running.
                    Ui.Find<Button>(form, "buttonCollect").PerformClick();
                    cleaned = path.Text;
                    // Keeps the message loop running until Collect is enabled again, which happens
                    // once the collection has ended.
                    Assert.True(Ui.Pump(() => Ui.Find<Button>(form, "buttonCollect").Enabled));
                }
                form.Close();
            });
            // The suggested name ends with the OS version string, an underscore and the platform:
            // on a 64-bit system it ends in "_x64".
            string suffix = (Environment.Is64BitOperatingSystem ? "x64" : "Win32");
            Assert.EndsWith(Environment.OSVersion.VersionString + "_" + suffix, suggested);
            // A bare name with no folder is placed in the user's Documents folder and gets ".zip"
            // appended.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), suggested + ".zip"), cleaned);
            Assert.True(File.Exists(cleaned));
            // The package lies outside any test folder, so it is deleted here by hand.
            File.Delete(cleaned);
        }

        [Fact]
        public void MbnInfoWritesItsHeadingsAndTheLogHoldsTheWmiSections()
        {
            string dir = Env.NewDir(), package = Path.Combine(dir, "mbn.zip");
            // With filter 0x4000 the package holds exactly these three entries, in this order.
            Assert.Equal(new[] { "MobileBroadband/MbnInfo.txt", "Dot NET Info/Dot NET Info.reg.txt", "VeldaLin.log" }, Engine.Collect(0x4000, package));
            string info = Engine.Read(package, "MobileBroadband/MbnInfo.txt");
            Assert.Contains("Mobile Broadband Information", info);
            Assert.Contains("*** Interface(s)", info);
            Assert.Contains("*** Connection(s)", info);
            // Besides the collected files, the engine log carries the computer system and
            // operating system sections, each value written as name, tab, value.
            string log = Engine.Read(package, "VeldaLin.log");
            Assert.Contains("--- Computer System ---", log);
            Assert.Contains("Name:\t" + Environment.MachineName, log);
            Assert.Contains("--- Operating System ---", log);
            Assert.Contains("Caption:\t" + Environment.OSVersion.VersionString, log);
            Env.Remove(dir);
        }

        [Fact]
        public void DeviceInfoSaysNoDevicesWereDetected()
        {
            string dir = Env.NewDir(), package = Path.Combine(dir, "dev.zip");
            Assert.Contains("Device Info/DeviceInfo.txt", Engine.Collect(0x100000, package));
            // With no devices found, the device file holds a message rather than being empty.
            Assert.Contains("No devices detected", Engine.Read(package, "Device Info/DeviceInfo.txt"));
            Env.Remove(dir);
        }

        [Fact]
        public void IpProcessAndSystemInfoHoldThisMachinesData()
        {
            string dir = Env.NewDir(), package = Path.Combine(dir, "cmd.zip");
            // The three filter bits are OR'ed into one value, and each one adds its own text file
            // to the same package.
            Engine.Collect(0x1000 | 0x2000 | 0x8000, package);
            Assert.Contains("127.0.0.1", Engine.Read(package, "IP Config/IPConfig.txt"));
            Assert.Contains("PID", Engine.Read(package, "Processes/Processes.txt"));
            Assert.Contains("MemTotal", Engine.Read(package, "System Info/MSInfo32.txt"));
            Env.Remove(dir);
        }
    }
}
