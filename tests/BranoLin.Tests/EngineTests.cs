using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using VeldaLin;
using Xunit;

namespace BranoLin.Tests
{
    /// <summary>
    /// The collection engine as the window drives it: filter, start time, Collect, completion.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// These tests use 0x01000000 as the application category. The input files are placed in
        /// the JalleTro Logs folder under AppData and in the temp folder, where MSI logs are picked
        /// up.
        /// </summary>
        [Fact]
        public void ApplicationCategoryCollectsWatcherMbnAndMsiLogsWithDotNetInfoAndLog()
        {
            string dir = Env.NewDir();
            string[] inputs = {
                Env.MakeFile(Path.Combine(Env.AppDataLogs, "Watcher_app.log")),
                Env.MakeFile(Path.Combine(Env.AppDataLogs, "Mbn_app.log")),
                Env.MakeFile(Path.Combine(Path.GetTempPath(), "MSI_app.log")) };
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\JalleTro\WebUpdater"))
            {
                // These values check how each registry kind is written. The bytes 1, 2, 255 come
                // out as dashed hex, '01-02-FF', and the string array comes out as 'a, b'.
                key.SetValue("Data", new byte[] { 1, 2, 255 }, RegistryValueKind.Binary);
                key.SetValue("Servers", new[] { "a", "b" }, RegistryValueKind.MultiString);
            }
            try
            {
                string package = Path.Combine(dir, "app.zip"), reported;
                uint result;
                var entries = Engine.Collect(0x01000000, DateTime.Today.AddDays(-7), package, out reported, out result);
                Assert.Contains("Watcher/Watcher_app.log", entries);
                Assert.Contains("MBN/Mbn_app.log", entries);
                Assert.Contains("MSI/MSI_app.log", entries);
                Assert.Contains("Dot NET Info/Dot NET Info.reg.txt", entries);
                Assert.Contains("VeldaLin.log", entries);
                Assert.Equal(package, reported);
                // Only a nonzero result is required; its exact value is not checked.
                Assert.NotEqual(0u, result);
                // The log inside the package records the package path.
                Assert.Contains("Package: " + package, Engine.Read(package, "VeldaLin.log"));
                string web = Engine.Read(package, "Web Updater/Web Updater.reg.txt");
                Assert.Contains("'Data'=Binary:'01-02-FF'", web);
                Assert.Contains("'Servers'=MultiString:'a, b'", web);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\JalleTro\WebUpdater", false);
                Env.Remove(inputs);
                Env.Remove(dir);
            }
        }

        [Fact]
        public void DriverCategoryCollectsInstallAndSetupApiLogsDriverSettingsAndTraceFiles()
        {
            string dir = Env.NewDir();
            string[] inputs = {
                Env.MakeFile(Path.Combine(Env.AppDataLogs, "QmiDriver_drv.log")),
                Env.MakeFile(Path.Combine(Env.WinDir, "inf", "setupapi.dev.log")),
                Env.MakeFile(Path.Combine(CColItemDriverLogs.DriverLogPath(false), "trace_drv.etl")) };
            const string service = "SYSTEM\\CurrentControlSet\\Services\\swtestdrv";
            // Services live under HKEY_LOCAL_MACHINE, which only root can write to here, so the
            // Start value and its check run only when elevated.
            if (Env.Elevated)
            {
                Registry.LocalMachine.CreateSubKey(service).SetValue("Start", 3);
            }
            try
            {
                string package = Path.Combine(dir, "drv.zip");
                var entries = Engine.Collect(0x02000000, package);
                Assert.Contains("Driver Install/QmiDriver_drv.log", entries);
                Assert.Contains("SetupApi/setupapi.dev.log", entries);
                Assert.Contains("Driver Logs/trace_drv.etl", entries);
                if (Env.Elevated)
                {
                    Assert.Contains("'Start'=DWord:'3'", Engine.Read(package, "Driver Settings/swtestdrv.reg.txt"));
                }
                // The driver bit alone must not bring in application or system items.
                Assert.DoesNotContain(entries, e => e.StartsWith("Watcher/") || e.StartsWith("System Info/"));
            }
            finally
            {
                if (Env.Elevated) Registry.LocalMachine.DeleteSubKeyTree(service, false);
                Env.Remove(inputs);
                Env.Remove(dir);
            }
        }

        [Fact]
        public void SystemCategoryCollectsDumpsEventLogWerAutoplayTcpipAndCommandsFromTheStartDate()
        {
            string dir = Env.NewDir();
            // The start is two days back. old.dmp is dated three days before that, five days back,
            // so it is left out, while new.dmp, written now, is taken.
            DateTime start = DateTime.Today.AddDays(-2);
            string wer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER", "ReportArchive", "sys_report");
            string[] inputs = {
                Env.MakeFile(Path.Combine(Env.WinDir, "Minidump", "new.dmp")),
                Env.MakeFile(Path.Combine(Env.WinDir, "Minidump", "old.dmp"), start.AddDays(-3)),
                Env.MakeFile(Path.Combine(Env.WinDir, "System32", "winevt", "Logs", "System.evtx")),
                Env.MakeFile(Path.Combine(wer, "Report.wer")),
                Env.MakeFile(Path.Combine(Env.WinDir, "autoplay.log")),
                Env.MakeFile(Path.Combine(Env.WinDir, "System32", "drivers", "etc", "hosts")),
                Env.MakeFile(Path.Combine(Env.WinDir, "System32", "drivers", "etc", "lmhosts.sam")) };
            try
            {
                string package = Path.Combine(dir, "sys.zip"), reported;
                uint result;
                var entries = Engine.Collect(0x04000000, start, package, out reported, out result);
                Assert.Contains("System Crash Dump/new.dmp", entries);
                Assert.DoesNotContain("System Crash Dump/old.dmp", entries);
                Assert.Contains("System Event Logs/System.evtx", entries);
                // The WER archive is expected only when the reported OS major version is 6 or
                // higher.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    Assert.Contains("WER/ReportArchive/sys_report/Report.wer", entries);
                }
                Assert.Contains("Autoplay/autoplay.log", entries);
                Assert.Contains("TCPIP Settings/hosts", entries);
                Assert.Contains("TCPIP Settings/lmhosts.sam", entries);
                // These entries come from commands run during collection, not from prepared files.
                Assert.Contains("IP Config/IPConfig.txt", entries);
                Assert.Contains("Processes/Processes.txt", entries);
                Assert.Contains("System Info/MSInfo32.txt", entries);
                // Command output must end up in the package, not stay in the temp folder.
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "IPConfig.txt")), "command output left in temp");
            }
            finally
            {
                Env.Remove(inputs);
                Env.Remove(Path.GetDirectoryName(wer), dir);
            }
        }

        [Fact]
        public void ObjectFilterWithoutCategoryRunsOnlyThoseItems()
        {
            string dir = Env.NewDir();
            string pbk = Env.MakeFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk"));
            string watcher = Env.MakeFile(Path.Combine(Env.AppDataLogs, "Watcher_filter.log"));
            try
            {
                string package = Path.Combine(dir, "filter.zip");
                // 0x40000 | 0x4000 is 0x44000, two object bits with no category bit. The list is
                // compared exactly and in order, so the Watcher log made above, which the
                // application category would take, must not appear.
                var entries = Engine.Collect(0x40000 | 0x4000, package);
                Assert.Equal(new[] { "MobileBroadband/MbnInfo.txt", "DUN Settings/rasphone.pbk", "Dot NET Info/Dot NET Info.reg.txt", "VeldaLin.log" }, entries);
            }
            finally
            {
                Env.Remove(pbk, watcher, dir);
            }
        }

        [Fact]
        public void CancelDeletesThePackageAndReportsCancelled()
        {
            string dir = Env.NewDir();
            string package = Path.Combine(dir, "cancel.zip");
            CVeldaLin engine = new CVeldaLin();
            ManualResetEvent done = new ManualResetEvent(false);
            string path = "";
            uint result = 0;
            engine.RegisterDelegateCompletionCallback((p, r) => { path = p; result = r; done.Set(); });
            // 0x07000000 sets all three category bits used in the tests above.
            engine.SetObjectsToCollect(0x07000000);
            Assert.True(engine.Collect(package));
            Assert.True(engine.CancelCollection());
            Assert.True(done.WaitOne(60000));
            // A cancelled run reports a null path and 0xFFFFFFFF, and the partial package is
            // deleted.
            Assert.Null(path);
            Assert.Equal(0xFFFFFFFF, result);
            Assert.False(File.Exists(package));
            Env.Remove(dir);
        }

        [Fact]
        public void PathEndingInSeparatorIsRefusedAndMissingZipIsAdded()
        {
            string dir = Env.NewDir();
            CVeldaLin engine = new CVeldaLin();
            ManualResetEvent done = new ManualResetEvent(false);
            string path = null;
            engine.RegisterDelegateCompletionCallback((p, r) => { path = p; done.Set(); });
            engine.SetObjectsToCollect(0x4000);
            // A path that ends in a separator is refused at once: Collect returns false and no
            // callback is awaited.
            Assert.False(engine.Collect(dir + Path.DirectorySeparatorChar));
            // A name without an extension is accepted and reported with .zip appended.
            Assert.True(engine.Collect(Path.Combine(dir, "noext")));
            Assert.True(done.WaitOne(60000));
            Assert.Equal(Path.Combine(dir, "noext.zip"), path);
            Assert.True(File.Exists(path));

            // A folder that is missing fails on the worker thread: the log is reported instead.
            done.Reset();
            Assert.True(engine.Collect(Path.Combine(dir, "missing", "pkg.zip")));
            Assert.True(done.WaitOne(60000));
            Assert.Equal(CVeldaLinLog.LogPath, path);
            Env.Remove(dir);
        }

        [Fact]
        public void FilterAndStartOffsetAreStoredAndReadBack()
        {
            CVeldaLin engine = new CVeldaLin();
            engine.SetObjectsToCollect(0x04000000);
            engine.SetStartTime(DateTime.Today.AddDays(-3));
            // A second engine reads back what the first one set, so the filter and start time
            // outlive the instance. They are not reset afterwards.
            CVeldaLin next = new CVeldaLin();
            Assert.Equal(0x04000000u, next.GetObjectsToCollect());
            Assert.Equal(DateTime.Today.AddDays(-3), next.GetStartTime());
        }
    }
}
