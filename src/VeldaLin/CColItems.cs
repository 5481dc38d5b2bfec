/*
 * Defines the concrete collection items. Each constructor passes the shared zip, cancel event,
 * progress callback and start time to its base, together with the object bit that asks for the
 * item. It then sets what to gather (a folder and file filter, a registry key, or a command and
 * its output file) and the archive folder the results land in. Items whose source is only known at
 * collection time, or that need two passes, override Collect. The two-pass items run the base
 * Collect once per setting and OR the results, so the item reports its bit if either pass did.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace VeldaLin
{
    //------------------
    internal sealed class CColItemWatcherLogs : CColItemFolder
    {
        /// <summary>
        /// The folder is resolved at construction, from the roaming application data of the user
        /// running the tool.
        /// </summary>
        public CColItemWatcherLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjApp)
        {
            ArchiveFolder = "Watcher";
            SourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalleTro", "Logs");
            SourceFilter = "Watcher*.*";
        }
    }

    //------------------
    internal sealed class CColItemMbnLogs : CColItemFolder
    {
        /// <summary>
        /// Reads the same folder as the Watcher logs and passes the same object bit, so the two
        /// items' results cannot be told apart by bit, only by archive folder.
        /// </summary>
        public CColItemMbnLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjApp)
        {
            ArchiveFolder = "MBN";
            SourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalleTro", "Logs");
            SourceFilter = "Mbn*.*";
        }
    }

    //------------------
    internal sealed class CColItemMSILogs : CColItemTempFile
    {
        public CColItemMSILogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjMSI)
        {
            ArchiveFolder = "MSI";
            SourceFilter = "MSI*.log";
            RemoveTempFile = false;
        }
    }

    //------------------
    internal sealed class CColItemWebUpdaterCfg : CColItemRegKey
    {
        public CColItemWebUpdaterCfg(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjWebUpt)
        {
            ArchiveFolder = "Web Updater";
            // The key names its hive in full here, whereas the elevated package item prefixes the
            // hive itself.
            RegKey = @"HKEY_CURRENT_USER\SOFTWARE\JalleTro\WebUpdater";
            RegFileName = @"Web Updater";
        }
    }

    //------------------
    internal sealed class CColItemDriverLogs : CColItemFolder
    {
        /// <summary>
        /// Null when no driver trace runs in this process; the trace files are still collected,
        /// only without a flush first.
        /// </summary>
        private CDriverLogger m_driverLogger;

        public CColItemDriverLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart, ref CDriverLogger driverLogger) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjDrv)
        {
            ArchiveFolder = "Driver Logs";
            SourceFilter = "*.etl";
            m_driverLogger = driverLogger;
        }

        /// <summary>
        /// Flushes the running trace, then takes the trace files of the machine-wide folder and of
        /// the user's own.
        /// </summary>
        public override uint Collect()
        {
            if (m_driverLogger != null)
            {
                m_driverLogger.FlushTrace();
            }
            // SourceFolder is switched between the two base passes while ArchiveFolder stays
            // "Driver Logs", so files from both folders land under one archive folder; if only the
            // user pass finds files, 0 | mask still gives the mask.
            SourceFolder = DriverLogPath(true);
            uint uiRet = base.Collect();
            SourceFolder = DriverLogPath(false);
            return uiRet | base.Collect();
        }

        /// <summary>
        /// True gives the machine-wide folder that the elevated engine's trace writes, false the
        /// user's own.
        /// </summary>
        public static string DriverLogPath(bool bMachine)
        {
            // True picks CommonApplicationData and false LocalApplicationData, each joined with
            // the same DriverLogs subpath; the path is built on every call.
            return Path.Combine(Environment.GetFolderPath(bMachine ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), "JalleTro", "DriverLogs");
        }
    }

    //------------------
    internal sealed class CColItemSystemCrashDump : CColItemFolder
    {
        public CColItemSystemCrashDump(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjSysCrash)
        {
            ArchiveFolder = "System Crash Dump";
            // %WinDir% is expanded at construction, giving the Windows folder's Minidump
            // subfolder, where the system writes small crash dumps.
            SourceFolder = Path.Combine(Environment.ExpandEnvironmentVariables("%WinDir%"), "Minidump");
            SourceFilter = "*.dmp";
        }
    }

    //------------------
    internal sealed class CColItemSystemEventLogs : CColItemFolder
    {
        public CColItemSystemEventLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjSysEvent)
        {
            ArchiveFolder = "System Event Logs";
            SourceFolder = Path.Combine(Environment.ExpandEnvironmentVariables("%WinDir%"), "System32", "winevt", "Logs");
            // Only the System channel's file is taken, not the other event log files in the same
            // folder.
            SourceFilter = "System.evtx";
        }
    }

    //------------------
    internal sealed class CColItemPersistentLogs : CColItemFolder
    {
        /// <summary>
        /// Passes the same object bit as the system event logs item, and collects trace files from
        /// the WMI log folder.
        /// </summary>
        public CColItemPersistentLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjSysEvent)
        {
            ArchiveFolder = "Persistent Logs";
            SourceFolder = Path.Combine(Environment.ExpandEnvironmentVariables("%WinDir%"), "System32", "LogFiles", "WMI");
            SourceFilter = "jaldeto_*.etl";
        }
    }

    //------------------
    internal sealed class CColItemWERLogs : CColItemFolder
    {
        public CColItemWERLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjWer)
        {
            ArchiveFolder = "WER";
            SourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER");
            // No SourceFilter is set here, and the search descends into subfolders, since each WER
            // report keeps its files in a folder of its own.
            FileSearchOption = SearchOption.AllDirectories;
        }
    }

    //------------------
    internal sealed class CColItemSetupApiLogs : CColItemFolder
    {
        public CColItemSetupApiLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjSetupApi)
        {
            ArchiveFolder = "SetupApi";
            SourceFolder = Path.Combine(Environment.ExpandEnvironmentVariables("%WinDir%"), "inf");
            // The wildcard takes every setupapi log, such as setupapi.dev.log and
            // setupapi.app.log.
            SourceFilter = "setupapi*.log";
        }
    }

    //------------------
    internal sealed class CColItemMSInfo32 : CColItemCmdResult
    {
        public CColItemMSInfo32(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjOSInfo)
        {
            ArchiveFolder = "System Info";
            // The report path is read from SourceFilterPath once, here, and quoted in the
            // arguments so that a path containing spaces stays a single argument to msinfo32.
            SourceFilter = "MSInfo32.txt";
            CmdName = "msinfo32.exe";
            // The tool writes the report file itself.
            Arguments = "/report \"" + SourceFilterPath + "\"";
        }
    }

    //------------------
    internal sealed class CColItemIPConfig : CColItemCmdResult
    {
        public CColItemIPConfig(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjIPCfg)
        {
            ArchiveFolder = "IP Config";
            SourceFilter = "IPConfig.txt";
            CmdName = "ipconfig.exe";
            Arguments = "/all";
            // ipconfig prints to standard output instead of writing a file, so its output is
            // redirected; /all adds each adapter's full details.
            RedirectOutput = true;
        }
    }

    //------------------
    internal sealed class CColItemProcessesList : CColItemCmdResult
    {
        public CColItemProcessesList(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjProcs)
        {
            ArchiveFolder = "Processes";
            SourceFilter = "Processes.txt";
            CmdName = "tasklist.exe";
            // /v adds each process's session, user, CPU time and window title to the list.
            Arguments = "/v";
            RedirectOutput = true;
        }
    }

    //------------------
    internal sealed class CColItemWatcherConfig : CColItemFolder
    {
        public CColItemWatcherConfig(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjSWCfg)
        {
            ArchiveFolder = "Watcher Config";
            // SourceFolder is left unset here and looked up in Collect instead.
            SourceFilter = "WatcherConfig.xml";
        }

        public override uint Collect()
        {
            SourceFolder = CVeldaLinLog.RetrieveSkylightInstallLocation();
            if (SourceFolder == null)
            {
                // Null means the install location was not found; 0 is the nothing-collected
                // result, so the base pass never runs with a null folder.
                return 0;
            }
            return base.Collect();
        }
    }

    //------------------
    internal sealed class CColItemTcpipSettings : CColItemFolder
    {
        public CColItemTcpipSettings(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjTcpip)
        {
            ArchiveFolder = "TCPIP Settings";
            SourceFolder = Path.Combine(Environment.ExpandEnvironmentVariables("%WinDir%"), "System32", "drivers", "etc");
        }

        public override uint Collect()
        {
            // Two passes over the same folder: first the exact name hosts, then lmhosts* for files
            // such as lmhosts.sam. The filter is set here rather than in the constructor because
            // each pass needs its own.
            SourceFilter = "hosts";
            uint uiRet = base.Collect();
            SourceFilter = "lmhosts*";
            return uiRet | base.Collect();
        }
    }

    //------------------
    internal sealed class CColItemDunSettings : CColItemFolder
    {
        public CColItemDunSettings(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjDun)
        {
            ArchiveFolder = "DUN Settings";
            // The current user's dial-up phonebooks, such as rasphone.pbk.
            SourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Network", "Connections", "Pbk");
            SourceFilter = "*.pbk";
        }
    }

    //------------------
    internal sealed class ColItemElevatedPackage : CColItemRegKey
    {
        public ColItemElevatedPackage(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjEmbedded)
        {
            // RegKey and RegFileName are left unset here; Collect sets them for each pass.
            ArchiveFolder = "Elevated Package";
        }

        /// <summary>
        /// Exports the machine settings that the elevated engine changes: the application crash
        /// dump settings and the machine TBD logging flags.
        /// </summary>
        public override uint Collect()
        {
            // The shared key names carry no hive, so HKEY_LOCAL_MACHINE is prefixed; each export
            // gets its own file name inside the Elevated Package folder.
            RegKey = @"HKEY_LOCAL_MACHINE\" + CColItemAppCrashDump.AppCrashDumpRegKeyRoot;
            RegFileName = "LocalDumps";
            uint uiRet = base.Collect();
            RegKey = @"HKEY_LOCAL_MACHINE\" + CTBDLogging.LocalMachineTBDKey;
            RegFileName = "TBD";
            return uiRet | base.Collect();
        }
    }

    //------------------
    internal sealed class CColItemVeldaLinLog : CColItemTempFile
    {
        /// <summary>
        /// The engine's log, shared with the code that created it; Collect closes it.
        /// </summary>
        private CVeldaLinLog m_log;
        private string m_strPackageName;

        public CColItemVeldaLinLog(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart, ref CVeldaLinLog log, string strPackageName) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjColEngLog)
        {
            // An empty archive folder puts the log at the zip's root.
            ArchiveFolder = "";
            SourceFilter = CVeldaLinLog.Log;
            // The log stays as the fallback that a failed collection reports.
            RemoveTempFile = false;
            m_log = log;
            m_strPackageName = strPackageName;
        }

        /// <summary>
        /// Closing the log restores the console, so the log is complete when it is zipped.
        /// </summary>
        public override uint Collect()
        {
            // Written before Close so that the package name becomes the log's last line; after
            // Close, console output no longer reaches the log.
            Console.WriteLine("Package: {0}", m_strPackageName);
            m_log.Close();
            return base.Collect();
        }
    }
}
