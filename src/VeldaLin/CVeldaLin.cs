using System;
using System.Collections;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using Microsoft.Win32;

namespace VeldaLin
{
    /// <summary>
    /// The engine class, implements the engine interface IVeldaLin
    /// For definition of public properties and methods, see IVeldaLin definition
    /// </summary>
    public class CVeldaLin : IVeldaLin
    {
        private uint m_uiObjs = CVeldaLinDefines.cSWCatApp;             // Collected objects (0x01000000 = Default all application categoy objects to collect)
        private DateTime m_timeStart = DateTime.Today - TimeSpan.FromDays(7);  // Start for collecting
        private DateTime m_time0 = DateTime.MinValue;    // Start time for the collected objects

        private Thread m_collectionThread;  // Thread handling collection
        private Thread m_cleaningThread;    // Thread handling log file cleaning

        private CallbackProgress m_delProgress;     // Delegate type reference to progress callback function
        private CallbackComplete m_delCompletion;    // Delegate type reference to completion callback function

        private string m_strPackageName; // Path to package file name
        private ManualResetEvent m_cancelEvent;

        private CTBDLogging m_TBDLoggingCU;   // Current user TBD logging
        private CTBDLogging m_TBDLoggingLM;   // Local machine TBD logging
        private CDriverLogger m_driverLogger; // Driver Logger

        private bool m_bAdmin; // True is process run with admin rights

        public CVeldaLin() // Constructor, loads some settings from registry
        {
            try
            {
                // Any failure here leaves the field default in place; a registry value that does
                // not convert to a uint is logged and ignored.
                m_uiObjs = Convert.ToUInt32(GetRegValue(EngineKey, CollectionFilter, CVeldaLinDefines.cSWCatApp));
                Console.WriteLine("Collected objects initialized to {0:X}", m_uiObjs); 
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);                
            }
            try
            {
                // The registry holds an offset from today, not a date, so the window slides with
                // the clock. With a stored offset of 3 days the start becomes today minus 3 days.
                // A missing value keeps the 7-day default.
                m_timeStart = DateTime.Today - TimeSpan.Parse(GetRegValue(EngineKey, CollectionStartOffset, DateTime.Today - m_timeStart));
                Console.WriteLine("Collected objects from {0}", m_timeStart.ToString());
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
            bool bApiReadSet = true; // By default we enable logging API Read-Only sets (hard css tbd).
            try
            {
                // Only a value that cannot be read or converted reaches the catch. A missing value
                // returns the default 1, so it is not written back.
                bApiReadSet = Convert.ToUInt32(GetRegValue(EngineKey, LogApiReadset, 1)) != 0;
                Console.WriteLine("Log API readset: {0}", bApiReadSet.ToString());
            }
            catch (Exception)
            {  // Default... register save time value as defaul for future executions
                try
                {
                    // The default is stored back so later runs find an explicit value.
                    Registry.SetValue(EngineKey, LogApiReadset, bApiReadSet, RegistryValueKind.DWord);
                }
                catch (Exception excr)
                {
                    Console.WriteLine(excr.Message);
                    Console.WriteLine(excr.StackTrace);                    
                }       
            }

            // Set log levels for scripting/.NET application

            // Important notes: all writes (SetValue) to current user key of the registry written only to the key 
            // owned by this particular user no matter what. All writes to the local machine key written to the machine 
            // key if current process has admin rights and to the current user key if it does not.

            WindowsPrincipal pricipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

            // if this process is running elevated
            m_bAdmin = pricipal.IsInRole(WindowsBuiltInRole.Administrator);

            // Crash dump settings and the driver log folder need admin rights, so without
            // elevation neither is set up and m_driverLogger stays null.
            if (m_bAdmin)
            {
                // Enable app crash dumping
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    CColItemAppCrashDump.EnableAppCrashDump();
                }

                // Start driver logging
                string strDriverLogPath = CColItemDriverLogs.DriverLogPath(true);
                // The folder is created before CDriverLogger is built on that path.
                if (!Directory.Exists(strDriverLogPath))
                {
                    Directory.CreateDirectory(strDriverLogPath);
                }
                m_driverLogger = new CDriverLogger(strDriverLogPath);
            }

            // The current user logging is always set up. Machine logging is only set up when the
            // process is elevated, so m_TBDLoggingLM can be null.
            m_TBDLoggingCU = new CTBDLoggingCU(bApiReadSet);

            if (m_bAdmin) // if this process is running elevated
                m_TBDLoggingLM = new CTBDLoggingLM(bApiReadSet);
        }

        #region Set/Get object filters to collect

        /// <summary>
        /// Set collection filter
        /// </summary>
        /// <param name="uiFilter">Objects to collect filter</param>
        public void SetObjectsToCollect( uint uiFilter )
        {
            Console.WriteLine("SetObjectsToCollect( = {0:X})", uiFilter);
            m_uiObjs = uiFilter;
            // The filter is saved so the next instance starts from it in its constructor.
            Registry.SetValue(EngineKey, CollectionFilter, m_uiObjs, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Get collection filter
        /// </summary>
        /// <returns name="uiFilter">Objects to collect filter</returns>
        public uint GetObjectsToCollect()
        {
            return m_uiObjs;
        }

        #endregion

        #region Set/Get collection start time

        /// <summary>
        /// Set collection start time
        /// </summary>
        /// <param name="time">Start time</param>
        public void SetStartTime(DateTime time)
        {
            Console.WriteLine("SetStartTime(time = {0:G})", time);
            m_timeStart = time;
            // Only the distance from today is stored, not the date. A start 5 days ago stores 5
            // days, and the next run starts 5 days before its own today.
            Registry.SetValue(EngineKey, CollectionStartOffset, DateTime.Today - time);
        }

        /// <summary>
        /// Get collection start time
        /// </summary>
        /// <returns name="time">Start time</returns>
        public DateTime GetStartTime()
        {
            return m_timeStart;
        }

        #endregion

        #region Collect methods

        /// <summary>
        /// Implements Interface for collecting data
        /// </summary>
        /// <param name="sPackagePathName">Path and name to the file into the zip file into which the data should be placed</param>
        /// <returns>True if succeeded or false if failed</returns>
        /// <remarks>This function runs immediatelly its execution thread and returns</remarks>
        public bool Collect(string sPackagePathName)
        {
            // Check if the dir exists & collect

            try
            {
                Console.WriteLine("Collect(sPackagePathName = {0})", sPackagePathName);

                // A path ending in a separator has an empty file name and is rejected.
                if (Path.GetFileName(sPackagePathName).Length == 0)
                {
                    throw new ArgumentException("Must contain path and filename");
                }

                const string cZipExt = ".zip";
                // The compare is case sensitive, so "pkg.ZIP" becomes "pkg.ZIP.zip".
                if (Path.GetExtension(sPackagePathName) != cZipExt)
                {
                    sPackagePathName += cZipExt;
                }

                if (File.Exists(sPackagePathName))
                {
                    Console.WriteLine("Delete existing package file {0})", sPackagePathName);
                    // An old package is removed because ZipArchiveMode.Create cannot open a file
                    // that already exists.
                    File.Delete(sPackagePathName);
                }

                // The worker thread reads this field, not the argument, so it is set before the
                // thread starts.
                m_strPackageName = sPackagePathName; // Init variable with the package path name to be used in the thread
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
                return false;
            }

            // Create collection thread

            Console.WriteLine("Starting collecting thread...");

            // The event is reused across runs and reset, so a cancel from an earlier run does not
            // stop the new one at once.
            if (m_cancelEvent == null)
            {
                m_cancelEvent = new ManualResetEvent(false);
            }
            else
            {
                m_cancelEvent.Reset();
            }

            m_collectionThread = new Thread(CollectionProcedure);
            m_collectionThread.Priority = ThreadPriority.BelowNormal;
            m_collectionThread.Start();

            return true;
        }

        /// <summary>
        /// Cancel collection
        /// </summary>
        /// <returns>True if succeeded or false if failed</returns>
        public bool CancelCollection()
        {
            // Join throws if Collect was never called, because the thread field is still null. The
            // catch turns that into a false return.
            try
            {
                Console.WriteLine("Cancelling collection...");

                if (m_cancelEvent != null)
                    m_cancelEvent.Set();

                // Wait until the collection thread finished cancelling
                m_collectionThread.Join();

                Console.WriteLine("Collection cancelled");
                return true;
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Register delegate callback progress reporting function
        /// </summary>
        /// <param name="delProgress">Delegate callback progress reporting</param>
        public void RegisterDelegateProgressCallback(CallbackProgress delProgress) //delegate callback progress reporting
        { 
            m_delProgress = delProgress; 
        }

        /// <summary>
        /// Register delegate callback collection completion reporting function
        /// </summary>
        /// <param name="delCompletion">Delegate callback for collection completion reporting</param>
        public void RegisterDelegateCompletionCallback(CallbackComplete delCompletion) //delegate callback for logs cleaning completion reporting
        { 
            m_delCompletion = delCompletion; 
        }

        /// <summary>
        /// Cancel and terminate all running threads in the library
        /// </summary>
        public void Cleanup()
        {     
            try 
            { 
                // Abort throws if cleaning never started, because the thread field is null. The
                // catch swallows that.
                m_cleaningThread.Abort();
                m_cleaningThread.Join();
            } 
            catch (Exception) { } // Don't care 

            // Release delegates
            m_delProgress = null;
            // Completion callbacks already queued by BeginInvoke still run after the fields are
            // cleared.
            m_delCompletion = null;

            if (m_driverLogger != null)
            {
                m_driverLogger.Cleanup();
            }
        }

        /// <summary>
        /// Prevent restoring the original log settings leaving the log...
        /// </summary>
        public void KeepLoggingChange()
        {
            // Either logger may be null; machine logging exists only when the process is elevated.
            if (m_TBDLoggingCU != null)
                m_TBDLoggingCU.RestoreOnExit = false;

            if (m_TBDLoggingLM != null)
                m_TBDLoggingLM.RestoreOnExit = false;
        }

        /// <summary>
        /// Starts the log file cleaning thread, which reports its completion
        /// </summary>
        public void CleanLogFiles()
        {
            // Create cleaning thread
            Console.WriteLine("Starting log file cleaning thread...");
            // The thread only reports completion with a zero result; it deletes no files.
            m_cleaningThread = new Thread(CleaningProcedure);
            m_cleaningThread.Priority = ThreadPriority.BelowNormal;
            m_cleaningThread.Start();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs on the worker thread. It turns the filter into a list of collection items, runs
        /// them in order into one zip, and reports the result through the completion callback.
        /// </summary>
        private void CollectionProcedure()
        {
            CVeldaLinLog log = new CVeldaLinLog();
            ArrayList cols = new ArrayList(); // List of collection objects to collect from
            uint uiColRes = 0;

            Console.WriteLine("Creating package {0}, Filter = {1:X}, Time = {2:G}", m_strPackageName, m_uiObjs, m_timeStart);
            ZipArchive archive = null;

            try
            {
                // If opening fails, the catch below reports the engine log with a zero result.
                archive = ZipFile.Open(m_strPackageName, ZipArchiveMode.Create);

                // The embedded flag is read before the category mask below clears it.
                bool bElevatedPackage = ((m_uiObjs & CVeldaLinDefines.cSWObjEmbedded) != 0); // Embeddned elevated package

                // When any category bit is set, every explicit object bit and flag is dropped, and
                // the objects come only from the categories. The application default 0x01000000
                // expands to the Watcher, MSI, Web Updater, BUT and software config bits.
                if((m_uiObjs & CVeldaLinDefines.cSWCatAll) != 0 ) // if any cateogory objects set
                {
                    m_uiObjs &= CVeldaLinDefines.cSWCatAll;  // when any of the category filters is set use only this category objects
                    if ((m_uiObjs & CVeldaLinDefines.cSWCatApp) != 0)  // if application flag set
                    {
                        m_uiObjs |= CVeldaLinDefines.cSWObjApp | CVeldaLinDefines.cSWObjMSI | CVeldaLinDefines.cSWObjWebUpt | CVeldaLinDefines.cSWObjBUT | CVeldaLinDefines.cSWObjSWCfg; // Application category included application bits
                        if (Environment.OSVersion.Version.Major >= 6) { m_uiObjs |= CVeldaLinDefines.cSWObjAppCrash; } // Vista or above: add application crash dumps
                    }
                    if ((m_uiObjs & CVeldaLinDefines.cSWCatDrv) != 0)  // if driver flag set
                        m_uiObjs |= CVeldaLinDefines.cSWObjDrv | CVeldaLinDefines.cSWObjDrvInst | CVeldaLinDefines.cSWObjSetupApi | CVeldaLinDefines.cSWObjDrvCfg; // Driver category included driver bits
                    if ((m_uiObjs & CVeldaLinDefines.cSWCatSys) != 0)  // if system flag set
                    {
                        m_uiObjs |= CVeldaLinDefines.cSWObjSysCrash | CVeldaLinDefines.cSWObjSysEvent | CVeldaLinDefines.cSWObjAutoplay | CVeldaLinDefines.cSWObjOSInfo | CVeldaLinDefines.cSWObjIPCfg | CVeldaLinDefines.cSWObjProcs | CVeldaLinDefines.cSWObjTcpip; // System category included system bits
                        if (Environment.OSVersion.Version.Major >= 6)  // Vista or above
                        {
                            m_uiObjs |= CVeldaLinDefines.cSWObjWer;  // add WER information
                        }   
                        // IntPtr.Size is 8 only for a 64-bit process, not simply a 64-bit OS.
                        if (IntPtr.Size == 8) // this is a 64-bit OS
                        {
                            Console.WriteLine("Skip MBNInfo collection on 64-bit build");
                        }
                        else
                            m_uiObjs |= CVeldaLinDefines.cSWObjMbnInfo;  // add MBN info
                    }

                }

                /***** Initialize collection item objects here (extend if creating new collection item objects) *****/

                // Objects collection type 1 collect logs of various types

                if ((m_uiObjs & CVeldaLinDefines.cSWObjApp) != 0)  
                {
                    // The log items take m_time0, which is DateTime.MinValue, so they get no
                    // start-time limit. The items further down take m_timeStart.
                    cols.Add(new CColItemWatcherLogs(ref archive, ref m_cancelEvent, ref m_delProgress, ref m_time0));
                    cols.Add(new CColItemIntelLogs(ref archive, ref m_cancelEvent, ref m_delProgress, ref m_time0));
                    cols.Add(new CColItemMbnLogs(ref archive, ref m_cancelEvent, ref m_delProgress, ref m_time0));
                }

                if ((m_uiObjs & CVeldaLinDefines.cSWObjMSI) != 0)
                    cols.Add(new CColItemMSILogs(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_time0));

                if((m_uiObjs & CVeldaLinDefines.cSWObjWebUpt) != 0)
                    cols.Add(new CColItemWebUpdaterCfg(ref archive, ref m_cancelEvent, ref m_delProgress, ref m_time0));

                if((m_uiObjs & CVeldaLinDefines.cSWObjBUT) != 0)
                    cols.Add(new CColItemBUTLogs(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_time0));

                if((m_uiObjs & CVeldaLinDefines.cSWObjDrv) != 0) 
                    cols.Add(new CColItemDriverLogs(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_time0,ref m_driverLogger));

                if((m_uiObjs & CVeldaLinDefines.cSWObjDrvInst) != 0) 
                    cols.Add(new CColItemDriverInstallLogs(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_time0));

                // Logs by time

                if((m_uiObjs & CVeldaLinDefines.cSWObjSysCrash) != 0) 
                    cols.Add(new CColItemSystemCrashDump(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart)); //system crash dumps

                if ((m_uiObjs & CVeldaLinDefines.cSWObjSysEvent) != 0)  // system logs
                {
                    cols.Add(new CColItemSystemEventLogs(ref archive, ref m_cancelEvent, ref m_delProgress, ref m_timeStart));
                    cols.Add(new CColItemPersistentLogs(ref archive, ref m_cancelEvent, ref m_delProgress, ref m_timeStart));
                }

                if((m_uiObjs & CVeldaLinDefines.cSWObjWer) != 0) 
                    cols.Add(new CColItemWERLogs(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart)); //system&app reports

                if((m_uiObjs & CVeldaLinDefines.cSWObjAppCrash) != 0) 
                    cols.Add(new CColItemAppCrashDump(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart)); // crash dump (win32 logs)

                if((m_uiObjs & CVeldaLinDefines.cSWObjSetupApi) != 0) 
                    cols.Add(new CColItemSetupApiLogs(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart));

                if((m_uiObjs & CVeldaLinDefines.cSWObjAutoplay) != 0) 
                    cols.Add(new CColItemAutoplayLogs(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart));

                // System/setting info

                if ((m_uiObjs & CVeldaLinDefines.cSWObjOSInfo) != 0)
                    cols.Add(new CColItemMSInfo32(ref archive, ref m_cancelEvent, ref m_delProgress, ref m_timeStart));

                if((m_uiObjs & CVeldaLinDefines.cSWObjIPCfg) != 0) 
                    cols.Add(new CColItemIPConfig(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart));

                if ((m_uiObjs & CVeldaLinDefines.cSWObjMbnInfo) != 0)
                {
                    cols.Add(new CColItemMbnInfo(ref archive, ref m_cancelEvent, ref m_delProgress, ref m_timeStart));
                }

                if((m_uiObjs & CVeldaLinDefines.cSWObjProcs) != 0) 
                    cols.Add(new CColItemProcessesList(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart));

                if((m_uiObjs & CVeldaLinDefines.cSWObjSWCfg) != 0)
                    cols.Add(new CColItemWatcherConfig(ref archive, ref m_cancelEvent, ref m_delProgress, ref m_timeStart));

                if((m_uiObjs & CVeldaLinDefines.cSWObjTcpip) != 0) 
                    cols.Add(new CColItemTcpipSettings(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart));

                if((m_uiObjs & CVeldaLinDefines.cSWObjDun) != 0) 
                    cols.Add(new CColItemDunSettings(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart));

                if((m_uiObjs & CVeldaLinDefines.cSWObjDrvCfg) != 0) 
                    cols.Add(new CColItemDriverConfig(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart));

                if((m_uiObjs & CVeldaLinDefines.cSWObjDevInfo) != 0) 
                    cols.Add(new CColItemDeviceInfo(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart));

                if(bElevatedPackage) // if embedded package
                    cols.Add(new ColItemElevatedPackage(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart));

                // Dot NET and .NET application logs?
                cols.Add(new CColItemDotNetInfo(ref archive,ref m_cancelEvent,ref m_delProgress,ref m_timeStart));

                // Add log file to the end - it might be changed by the items in the package
                cols.Add(new CColItemVeldaLinLog(ref archive, ref m_cancelEvent, ref m_delProgress, ref m_timeStart, ref log, m_strPackageName));

                // Execute all
                foreach (CCollectionItem col in cols)
                {
                    try
                    {
                        if (IsCancelled()) // Abandon collection if cancelled
                        {
                            break;
                        }

                        // Each item's result bits are ORed into one value. A failing item is
                        // logged and skipped, so the other items still run.
                        uiColRes |= col.Collect();
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine(exc.Message);
                        Console.WriteLine(exc.StackTrace);
                    }
                }

                // The archive is closed before the delete, because the open file cannot be
                // deleted.
                archive.Dispose(); // Close the package
                archive = null;

                if (IsCancelled()) // If collection was cancelled, delete the package
                    File.Delete(m_strPackageName);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);

                // The archive is null here when it was never opened or is already disposed.
                if (archive != null) archive.Dispose(); // Close the package
                archive = null;

                try
                {
                    File.Delete(m_strPackageName);
                }
                catch (Exception excd)
                {
                    Console.WriteLine(excd.Message);
                    Console.WriteLine(excd.StackTrace);
                }
                // After a failure the completion callback gets the engine log path and a zero
                // result instead of the package.
                m_strPackageName = CVeldaLinLog.LogPath; // init with fallback log path+fname 
                uiColRes = 0;
            }
            finally
            {
                foreach (CCollectionItem col in cols)
                {
                    // Cleanup runs for every item in the list, including items never reached after
                    // a cancel.
                    col.Cleanup();
                }
                cols = null;

                if (log != null)
                {
                    log.Close();
                    log = null;
                }
            }

            Console.WriteLine("Collection has finished");

            if (m_delCompletion != null) // if not NULL issue asynchronous call to the application when the process finished
            {
                if (IsCancelled())
                {
                    // UInt32.MaxValue with a null path marks a cancelled run for the callback.
                    m_delCompletion.BeginInvoke(null, UInt32.MaxValue, null, null);
                }
                else
                {
                    m_delCompletion.BeginInvoke(m_strPackageName, uiColRes, null, null);
                }
            }
        }

        private bool IsCancelled()
        {
            // WaitOne(0) checks the event without blocking.
            return m_cancelEvent != null && m_cancelEvent.WaitOne(0);
        }

        /// <summary>
        /// A helper function provided to avoid the call to Registry.GetValue default,returns string.Empty instead of default value
        /// </summary>
        /// <param name="key">Input: Registry key</param>
        /// <param name="value">Input: Value within registry key</param>
        /// <param name="defValue">Input: default value to return in case the value doesn't exist</param>
        /// <returns>string containing value or default value if not exists</returns>
        public static string GetRegValue(string key, string value, object defValue)
        {
            try
            {
                // When the key does not exist, Registry.GetValue returns null rather than the
                // default. The null check falls through to defValue, so the caller gets its
                // default either way.
                object xVal = Registry.GetValue(key, value, defValue);
                if (xVal != null)
                    return xVal.ToString();
            }
            catch (Exception)
            {  }
                
            if (defValue == null) 
                return "";

            return defValue.ToString();
        }

        private void CleaningProcedure()
        {
            if (m_delCompletion != null) // if not NULL issue asynchronous call to the application when the process finished
            {
                // BeginInvoke calls the callback on a thread pool thread, so the callback must not
                // touch UI controls directly.
                m_delCompletion.BeginInvoke(null, 0, null, null); 
            }
        }

        // Application names and related keys
        private string EngineKey { get { return "HKEY_CURRENT_USER\\SOFTWARE\\Jalsanix Wireless Inc\\Log Collection Engine"; } }
        /// <summary>
        /// The value names are shared with the registry data written by earlier runs; renaming them
        /// loses the saved settings.
        /// </summary>
        private string CollectionFilter { get { return "Filter"; } }
        private string CollectionStartOffset { get { return "Start Offset"; } }
        private string LogApiReadset { get { return "Log API Readset"; } }

        #endregion

    }
}
