/*
 * Checks that creating a CVeldaLin raises TraceFlags to -1 under the TBD key and backs up the
 * earlier values, and that ending the engine puts them back. The tests expect the restore once an
 * engine has been collected. EndEngines therefore forces collection, and GC.KeepAlive or a
 * non-inlined helper decides when an engine becomes unreachable. Reset gives each engine test the
 * same starting values. The AutoLogger test checks its session registry key separately.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using VeldaLin;
using Xunit;

namespace BranoLin.Tests
{
    /// <summary>
    /// The engine raises the vendor's trace flags while it runs and puts them back on exit.
    /// </summary>
    public class LoggingTests
    {
        const string Tbd = @"HKEY_CURRENT_USER\SOFTWARE\JalleTro\TBD";
        const string Backup = @"HKEY_CURRENT_USER\SOFTWARE\JalleTro\TBD Backup";
        const string EngineKey = @"HKEY_CURRENT_USER\SOFTWARE\Jalsanix Wireless Inc\Log Collection Engine";

        /// <summary>
        /// Ends the engines of earlier tests, then starts from Watcher at 5, cxnmgr with no value
        /// and the API component JaldetoApiMux at 3.
        /// </summary>
        internal static void Reset(int logApiReadset)
        {
            // Earlier engines are finalized first so that their restore cannot overwrite the
            // values written below.
            EndEngines();
            // Both keys are removed so that a backup left by a kept change does not carry over,
            // and cxnmgr starts with no value.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\JalleTro\TBD Backup", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\JalleTro\TBD", false);
            Registry.SetValue(Tbd + @"\Watcher", "TraceFlags", 5, RegistryValueKind.DWord);
            Registry.SetValue(Tbd + @"\JaldetoApiMux", "TraceFlags", 3, RegistryValueKind.DWord);
            // Log API Readset decides whether API components such as JaldetoApiMux are raised too:
            // 0 leaves them alone and 1 raises them, as the first test shows.
            Registry.SetValue(EngineKey, "Log API Readset", logApiReadset, RegistryValueKind.DWord);
        }

        internal static void EndEngines()
        {
            // Collecting and then waiting for finalizers makes unreferenced engines run their
            // finalizers, which the tests expect to restore the flags.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        internal static object Flags(string component)
        {
            return Registry.GetValue(Tbd + @"\" + component, "TraceFlags", null);
        }

        /// <summary>
        /// Not inlined, so the engine local dies with this frame and the caller's EndEngines can
        /// finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RunEngine(bool keep)
        {
            CVeldaLin engine = new CVeldaLin();
            if (keep)
            {
                engine.KeepLoggingChange();
            }
            engine.Cleanup();
        }

        [Fact]
        public void NewEngineRaisesFlagsAndSavesOriginalsButLeavesApiComponentsWhenReadsetIsOff()
        {
            Reset(0);
            CVeldaLin engine = new CVeldaLin();
            Assert.Equal(-1, Flags("Watcher"));
            Assert.Equal(-1, Flags("cxnmgr"));
            Assert.Equal(5, Registry.GetValue(Backup, "Watcher", null));
            // cxnmgr had no value, yet a backup entry is still written. After a restore the value
            // is absent again, as the next test checks.
            Assert.NotNull(Registry.GetValue(Backup, "cxnmgr", null));
            Assert.Equal(3, Flags("JaldetoApiMux"));
            Assert.Null(Registry.GetValue(Backup, "JaldetoApiMux", null));
            // Keeps the first engine alive up to here. Reset then finalizes it before the second
            // engine is built with readset 1.
            GC.KeepAlive(engine);
            Reset(1);
            engine = new CVeldaLin();
            Assert.Equal(-1, Flags("JaldetoApiMux"));
            GC.KeepAlive(engine);
        }

        [Fact]
        public void EngineEndingWithoutKeepPutsOriginalsBackAndRemovesBackup()
        {
            Reset(1);
            RunEngine(false);
            EndEngines();
            Assert.Equal(5, Flags("Watcher"));
            Assert.Equal(3, Flags("JaldetoApiMux"));
            Assert.Null(Flags("cxnmgr"));
            // With no kept change, the backup key itself is removed.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\JalleTro\TBD Backup"));
        }

        [Fact]
        public void KeptChangeStaysAndItsBackupIsNotOverwrittenByTheNextRun()
        {
            Reset(1);
            RunEngine(true);
            EndEngines();
            Assert.Equal(-1, Flags("Watcher"));
            // The second run must not back up the raised -1 over the saved 5, or the final restore
            // would leave -1 in place.
            Assert.Equal(5, Registry.GetValue(Backup, "Watcher", null));
            RunEngine(false);
            Assert.Equal(5, Registry.GetValue(Backup, "Watcher", null));
            EndEngines();
            Assert.Equal(5, Flags("Watcher"));
        }

        [Fact]
        public void ConfigListReplacesTheBuiltInComponents()
        {
            Reset(0);
            string config = Path.Combine(System.Windows.Forms.Application.StartupPath, "BranoLinConfig.xml");
            // Items listed under LoggingKeyCU replace the built-in list: OnlyThis is raised, and
            // Watcher keeps its 5.
            File.WriteAllText(config, "<BranoLinConfig><Body><items config='LoggingKeyCU'><item>OnlyThis</item></items></Body></BranoLinConfig>");
            try
            {
                CVeldaLin engine = new CVeldaLin();
                Assert.Equal(-1, Flags("OnlyThis"));
                Assert.Equal(5, Flags("Watcher"));
                GC.KeepAlive(engine);
            }
            finally
            {
                File.Delete(config);
            }
        }

        [Fact]
        public void ElevatedEngineStartsWithoutEtwAndDriverLogsStillCollectsTheTraceFolder()
        {
            // Without root the test returns at once and passes without checking anything.
            if (!Env.Elevated)
            {
                return;
            }
            Reset(1);
            string dir = Env.NewDir();
            string trace = Env.MakeFile(Path.Combine(CColItemDriverLogs.DriverLogPath(true), "elevated.etl"));
            // An empty dump folder of one executable does not stop the others being set up.
            string dumps = @"HKEY_LOCAL_MACHINE\" + CColItemAppCrashDump.AppCrashDumpRegKeyRoot;
            Registry.SetValue(dumps + @"\BinUpdater.exe", "DumpFolder", "");
            // FDT.exe's key is deleted first, so a DumpCount of 10 read below must have been
            // written by this run.
            Registry.LocalMachine.DeleteSubKeyTree(CColItemAppCrashDump.AppCrashDumpRegKeyRoot + @"\FDT.exe", false);
            try
            {
                var entries = Engine.Collect(0x10, Path.Combine(dir, "elevated.zip"));
                Assert.Contains("Driver Logs/elevated.etl", entries);
                Assert.Equal(-1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\JalleTro\TBD\JaldetoService", "TraceFlags", null));
                Assert.Equal(10, Registry.GetValue(dumps + @"\FDT.exe", "DumpCount", null));
            }
            finally
            {
                Env.Remove(trace, dir);
                EndEngines();
            }
        }

        [Fact]
        public void AutoLoggerDisabledBeforeItsConfigExistsStaysOffAndLogsUnderTheWindowsFolder()
        {
            const string sessions = @"SYSTEM\CurrentControlSet\Control\WMI\AutoLogger";
            // Deleting the whole AutoLogger tree makes the disable call run before any session key
            // exists. This writes HKEY_LOCAL_MACHINE without checking for elevation.
            Registry.LocalMachine.DeleteSubKeyTree(sessions, false);
            try
            {
                AutologgerConfig config = new AutologgerConfig();
                config.EnableDisableAutoLogger(0);
                Assert.False(config.IsALEnabled());
                config.EnableDisableAutoLogger(1);
                Assert.True(config.IsALEnabled());
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sessions + @"\Swser"))
                {
                    Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("FileName"));
                    // DoNotExpandEnvironmentNames returns the stored text, so %SystemRoot% is
                    // compared unexpanded.
                    Assert.Equal(@"%SystemRoot%\System32\LogFiles\WMI\jaldeto_sertrace_autologger.etl", key.GetValue("FileName", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(sessions, false);
            }
        }
    }
}
