/*
 * Gathers diagnostic material into a shared zip package and keeps a console log of the run. Each
 * collection item passes the archive, cancel event, progress callback and start time by reference
 * to its base class in its constructor, and sets properties such as ArchiveFolder, SourceFolder
 * and SourceFilter. Its Collect override then prepares data, often by writing a temporary text
 * file, and calls the base Collect. When one item collects several times, the uint results are
 * OR-combined. Long loops poll IsCancelled, and CVeldaLinLog redirects Console output to a temp
 * log file, so the items' Console.WriteLine diagnostics go there while a log instance is open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Text;
using Microsoft.Win32;

namespace VeldaLin
{
    #region Collection items
    //------------------
    internal sealed class CColItemAutoplayLogs : CColItemFolder
    {
        /// <summary>
        /// Picks up autoplay.log from the Windows directory into the Autoplay archive folder;
        /// ExpandEnvironmentVariables turns %WinDir% into a real path such as C:\Windows when the
        /// item is built.
        /// </summary>
        public CColItemAutoplayLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjAutoplay)
        {
            ArchiveFolder = "Autoplay";
            SourceFolder = Environment.ExpandEnvironmentVariables("%WinDir%");
            SourceFilter = "autoplay.log";
        }
    }

    //------------------
    internal sealed class CColItemBUTLogs : CColItemTempFile
    {
        /// <summary>
        /// Matches BinUpdater*.log and files it under BinUpdater; unlike the other temp-file items
        /// here, this one clears RemoveTempFile.
        /// </summary>
        public CColItemBUTLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjBUT)
        {
            ArchiveFolder = "BinUpdater";
            SourceFilter = "BinUpdater*.log";
            RemoveTempFile = false;
        }
    }

    //------------------
    internal abstract class CColItemCmdResult : CColItemTempFile
    {
        /// <summary>
        /// Backing fields for the CmdName, Arguments and RedirectOutput properties, which only
        /// derived classes can set.
        /// </summary>
        private string m_strCmdName;
        private string m_strArg;
        private bool m_bRedirectOutput;

        /// <summary>
        /// CmdName and Arguments start out null, and Collect builds its ProcessStartInfo from
        /// CmdName, so a derived class sets them first; output redirection stays off unless a
        /// subclass turns it on.
        /// </summary>
        public CColItemCmdResult(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart, uint uiObjItemMask) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, uiObjItemMask)
        {
            m_bRedirectOutput = false;
        }
        /// <summary>
        /// Runs CmdName hidden and without the shell, waits for it to exit, then returns the base
        /// Collect result. When RedirectOutput is true, standard output is read to the end and
        /// written to SourceFilterPath before the wait, so that file holds the whole output.
        /// Returns 0 on cancellation, when Start reports no new process, or after any exception.
        /// </summary>
        public override uint Collect()
        {
            // iPid is set only after output has been read and is cleared once WaitForExit returns,
            // so the catch block kills the child only when the failure came while reading Id or
            // during the wait.
            int iPid = 0;
            try
            {
                if ( IsCancelled() ) return 0;

                using (Process cmd = new Process())
                {
                    cmd.StartInfo = new ProcessStartInfo(CmdName);
                    // UseShellExecute must be false for RedirectStandardOutput to take effect and
                    // for CreateNoWindow to apply.
                    cmd.StartInfo.UseShellExecute = false;
                    cmd.StartInfo.CreateNoWindow = true;
                    cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    cmd.StartInfo.Arguments = Arguments;
                    cmd.StartInfo.RedirectStandardOutput = RedirectOutput;
                
                    Console.WriteLine("Executing {0} {1}", CmdName, Arguments);

                    if ( cmd.Start() )
                    {
                        if (RedirectOutput)
                        {
                            // ReadToEnd blocks until the child closes its output stream, normally
                            // at exit, and the whole text is written to the file in one call.
                            using (StreamWriter sw = new StreamWriter(SourceFilterPath))
                            {
                                sw.Write(cmd.StandardOutput.ReadToEnd());
                            }
                        }

                        iPid = cmd.Id;

                        cmd.WaitForExit();
                    
                        iPid = 0;

                        return base.Collect();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);

                if (iPid != 0)
                {
                    try
                    {
                        Process.GetProcessById(iPid).Kill();
                    }
                    catch (Exception e1)
                    {
                        Console.WriteLine(e1.Message);
                        Console.WriteLine(e1.StackTrace);
                    }
                }
            }
            return 0;
        }
        protected string CmdName
        {
            get
            {
                return m_strCmdName;
            }
            set
            {
                m_strCmdName = value;
            }
        }
        protected string Arguments
        {
            get
            {
                return m_strArg;
            }
            set
            {
                m_strArg = value;
            }
        }
        protected bool RedirectOutput
        {
            get
            {
                return m_bRedirectOutput;
            }
            set
            {
                m_bRedirectOutput = value;
            }
        }
    }

    //------------------
    internal sealed class CColItemDeviceInfo : CColItemTempFile
    {
        /// <summary>
        /// m_port is shared by Collect, SendData and ReceiveData; Collect opens one port at a time
        /// into it and the finally block closes and nulls it, so the two helpers throw whenever no
        /// open port is set.
        /// </summary>
        private SerialPort m_port = null;
        private string[] m_arrATCmds;

        public CColItemDeviceInfo(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjDevInfo)
        {
            ArchiveFolder = "Device Info";
            SourceFilter = "DeviceInfo.txt";
            // Every command is sent in this order to each detected port, and each reply becomes
            // one WriteLine in DeviceInfo.txt.
            ATCmds = new string[] {"AT!BCINF","AT!CALID?","AT!GCDUMP","AT%DEBUG=0"};
        }
  
        /// <summary>
        /// Writes a header, then for each port from GetJalleTroDevicePorts a banner with its
        /// description and port name followed by the replies to ATCmds. A failure on one port is
        /// logged and the loop moves to the next port. The writer is closed before base Collect so
        /// the file is complete, and sw is nulled so the finally block does not close it again;
        /// cancellation returns 0 without calling base Collect.
        /// </summary>
        public override uint Collect()
        {
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(SourceFilterPath);

                sw.WriteLine("JalleTro Device Information");

                List<KeyValuePair<string, string>> lstATPorts = GetJalleTroDevicePorts();

                foreach (var item in lstATPorts)
                {
                    if (IsCancelled())  return 0;

                    sw.WriteLine("{0}****** {1} ({2}) ******{0}", Environment.NewLine, item.Key, item.Value);

                    try
                    {
                        // Built from the name alone, the port uses the SerialPort defaults for
                        // speed, framing and timeouts.
                        m_port = new SerialPort(item.Value);
                        m_port.Open();

                        foreach (string cmd in ATCmds)
                        {
                            SendData(cmd);
                            sw.WriteLine(ReceiveData());
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }
                    finally
                    {
                        if (m_port != null) m_port.Close();
                        m_port = null;
                    }
                }

                // With no ports found, the file still gets the header plus this note and is still
                // passed to base Collect.
                if ( lstATPorts.Count == 0 )
                {
                    sw.WriteLine("{0}No devices detected", Environment.NewLine);                   
                }

                sw.Flush();
                sw.Close();
                sw = null;
                return base.Collect();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            finally
            {
                if (sw != null) sw.Close();
            }
            return 0;
        }
        /// <summary>
        /// Builds (description, port name) pairs from two WMI queries: Plug and Play entities of
        /// the device class given by the GUID constant whose description starts with the AT command
        /// prefix, and modems whose PNP device id starts with the SWMUXBUS prefix. Entries lacking
        /// a required property, or throwing while read, are skipped silently. On cancellation the
        /// pairs found so far are returned.
        /// </summary>
        private List<KeyValuePair<string, string>> GetJalleTroDevicePorts()
        {
            List<KeyValuePair<string, string>> retVal = new List<KeyValuePair<string, string>>();

            string strNS = "root\\CIMV2";
            string strQuery = "SELECT * FROM ";

            ManagementObjectSearcher searcher1 = new ManagementObjectSearcher(strNS, strQuery + "Win32_PnPEntity");
            foreach (ManagementObject device in searcher1.Get())
            {
                if (IsCancelled()) return retVal;

                try
                {
                    var ClassGUID = device["ClassGUID"];
                    var Description = device["Description"];
                    var Name = device["Name"];
                    // ToUpper makes the GUID comparison independent of the letter case WMI
                    // reports.
                    if (ClassGUID != null && Description != null && Name != null
                        && ClassGUID.ToString().ToUpper() == "{4D36E978-E325-11CE-BFC1-08002BE10318}"
                        && Description.ToString().StartsWith("JalleTro AT Command"))
                    {
                        string strPort = Name.ToString();
                        // Takes the text between the last "(" and the last ")" of the device name.
                        // For example, "JalleTro AT Command Port (COM7)" gives "COM7". A name
                        // without brackets throws, and the device is then skipped.
                        int iStart = strPort.LastIndexOf('(') + 1;
                        string strSubPort = strPort.Substring(iStart, strPort.LastIndexOf(')') - iStart);
                        retVal.Add(new KeyValuePair<string, string>(Description.ToString(), strSubPort));
                    }
                }
                catch (Exception) { }
            }

            ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(strNS, strQuery + "Win32_POTSModem");
            foreach (ManagementObject device in searcher2.Get())
            {
                if (IsCancelled()) return retVal;

                try
                {
                    var PNPDeviceID = device["PNPDeviceID"];
                    var Name = device["Name"];
                    var AttachedTo = device["AttachedTo"];
                    if (PNPDeviceID != null && Name != null && AttachedTo != null
                        && PNPDeviceID.ToString().StartsWith("SWMUXBUS\\SW_MODEM"))
                    {
                        // For modems the port name is taken straight from AttachedTo instead of
                        // being cut out of the device name.
                        retVal.Add(new KeyValuePair<string, string>(Name.ToString(), AttachedTo.ToString()));
                    }
                }
                catch (Exception) { }
            }

            return retVal;
        }
        /// <summary>
        /// Appends Environment.NewLine (CR LF on Windows) as the command terminator and sends ASCII
        /// bytes, where any non-ASCII character becomes '?'. Errors are logged and rethrown, so
        /// Collect's per-port catch abandons the remaining commands for that port.
        /// </summary>
        private void SendData(string message)
        {
            if (m_port == null || !m_port.IsOpen) throw new Exception("Port not open.");

            try
            {
                byte[] command = ASCIIEncoding.ASCII.GetBytes(message + Environment.NewLine);
                m_port.Write(command, 0, command.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// When nothing is waiting, polls up to five times at 150 ms, about 750 ms in all, for the
        /// first bytes. It then reads whatever is buffered and sleeps 150 ms after each read, so a
        /// reply arriving in bursts, say two chunks 100 ms apart, is joined into one string; it
        /// stops once a 150 ms pause brings nothing new. A TimeoutException yields an empty string;
        /// other errors are wrapped and rethrown.
        /// </summary>
        private string ReceiveData()
        {
            if (m_port == null || !m_port.IsOpen) throw new Exception("Port not open.");
            try
            {
                StringBuilder sb = new StringBuilder();

                if (m_port.BytesToRead == 0)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        Thread.Sleep(150);
                        if (m_port.BytesToRead > 0) break;
                    }
                }

                while (m_port.BytesToRead > 0)
                {
                    // The buffer is sized to the bytes pending right now; Read may return fewer,
                    // so only bytesRead characters are decoded.
                    byte[] buffer = new byte[m_port.BytesToRead];
                    int bytesRead = m_port.Read(buffer, 0, buffer.Length);
                    if (bytesRead == 0) break;
                    sb.Append(ASCIIEncoding.ASCII.GetString(buffer, 0, bytesRead));
                    Thread.Sleep(150);
                }

                return sb.ToString();
            }
            catch (TimeoutException)
            {
                return "";
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }
        private string[] ATCmds
        {
            get
            {
                return m_arrATCmds;
            }
            set
            {
                m_arrATCmds = value;
            }
        }
    }

    //------------------
    internal sealed class CColItemDriverConfig : CColItemRegKey
    {
        public CColItemDriverConfig(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjDrvCfg)
        {
            ArchiveFolder = "Driver Settings";
        }

        /// <summary>
        /// Walks the subkeys of HKLM\SYSTEM\CurrentControlSet\Services and, for each whose name
        /// starts with "sw" in any letter case, sets RegKey to its full path and RegFileName to the
        /// key name before calling base Collect, OR-ing the results. For example, a key named SwAbc
        /// gives RegKey HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SwAbc and RegFileName
        /// SwAbc.
        /// </summary>
        public override uint Collect()
        {
            uint uiRetCode = 0;

            try
            {
                const string strWindowsServicesKey = "SYSTEM\\CurrentControlSet\\Services";
                // When the Services key cannot be opened, OpenSubKey gives null, the call on it
                // throws, and the catch below leaves the result at 0.
                string[] arrSubSvcKeys = Registry.LocalMachine.OpenSubKey(strWindowsServicesKey).GetSubKeyNames();
                // RegKey takes the path with the hive name spelled out, while OpenSubKey above
                // takes it relative to HKLM.
                string strFullRegKeyRoot = "HKEY_LOCAL_MACHINE\\" + strWindowsServicesKey;
                foreach (string strSvcKey in arrSubSvcKeys)
                {
                    // Cancellation returns 0 even when earlier subkeys were already collected.
                    if (IsCancelled()) return 0;

                    if (strSvcKey.ToLower().StartsWith("sw"))
                    {
                        RegKey = strFullRegKeyRoot + "\\" + strSvcKey;
                        RegFileName = strSvcKey;
                        uiRetCode |= base.Collect();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }

            return uiRetCode;
        }
    }

    //------------------
    internal sealed class CColItemDriverInfo : CColItemTempFile
    {
        public CColItemDriverInfo(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjDrv)
        {
            ArchiveFolder = "Driver Info";
            SourceFilter = "DriverInfo.txt";
        }

        /// <summary>
        /// Lists files in the drivers folder under the System special folder that match sw*.sys and
        /// then *jaldeto.sys, writing details for those that pass the description check in
        /// SaveFileInfos. The finished text file is then handed to base Collect. Any exception is
        /// logged and gives 0.
        /// </summary>
        public override uint Collect()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers"));
                StreamWriter sw = new StreamWriter(SourceFilterPath);
                
                sw.WriteLine("JalleTro Device Driver Information");
                sw.WriteLine();
                
                SaveFileInfos(ref sw, ref di, "sw*.sys");
                SaveFileInfos(ref sw, ref di, "*jaldeto.sys");

                sw.Flush();
                sw.Close();
                sw = null;

                return base.Collect();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            return 0;
        }

        private void SaveFileInfos(ref StreamWriter sw, ref DirectoryInfo di, string strFilter)
        {
            foreach (FileInfo fi in di.GetFiles(strFilter))
            {
                // Go thru all the files to get version info.
                if (IsCancelled()) return;

                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(fi.FullName);
                // Only files whose version resource description contains "JalleTro" are written. A
                // file with no description is skipped.
                if (fvi.FileDescription != null && fvi.FileDescription.Contains("JalleTro"))
                {
                    sw.WriteLine(fi.Name);
                    sw.WriteLine("Company Name:     {0}", fvi.CompanyName);
                    sw.WriteLine("Legal Copyright:  {0}", fvi.LegalCopyright);
                    sw.WriteLine("Legal Trademarks: {0}", fvi.LegalTrademarks);
                    sw.WriteLine("Creation Time:    {0}", fi.CreationTimeUtc);
                    sw.WriteLine("File Size:        {0}", fi.Length);
                    sw.WriteLine(fvi.ToString());
                }
            }
        }
    }

    //------------------
    internal sealed class CColItemDriverInstallLogs : CColItemFolder
    {
        public CColItemDriverInstallLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjDrvInst)
        {
            ArchiveFolder = "Driver Install";
        }
        /// <summary>
        /// Runs base Collect several times, changing SourceFolder, SourceFilter, ArchiveFolder and
        /// FileSearchOption between runs, and ORs the results. The three AppData filters go into
        /// Driver Install. The installer logs are searched under the folder from
        /// RetrieveSkylightInstallLocation, and that run is skipped when it returns null. The
        /// system.sav logs go into their own archive folder last.
        /// </summary>
        public override uint Collect()
        {
            uint uiRet = 0;

            // Check in app data folder: %APPDATA%\JalleTro\Logs\*.*
            SourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalleTro\\Logs");

            // *Driver*.*
            SourceFilter = "*Driver*.*";
            uint ret = base.Collect();

            // *QMISetup.*
            SourceFilter = "*QMISetup.*";
            // Each step ORs in the previous total, so ret2 carries all three AppData results.
            uint ret1 = ret | base.Collect();

            // WWAN*.*
            SourceFilter = "WWAN*.*";
            uint ret2 = ret1 | base.Collect();

            // Check in Skylight folder: ex) C:\Program Files (x86)\JalleTro\AirCard Watcher\*.*
            SourceFilter = "Driver_Installer*.*";
            SourceFolder = CVeldaLinLog.RetrieveSkylightInstallLocation();
            if (SourceFolder != null)
            {
                // The recursive search stays set for the later system.sav run as well, because
                // nothing resets it.
                FileSearchOption = SearchOption.AllDirectories;
                uiRet = base.Collect();
            }

            // WWAN*.* (system.sav\logs)
            ArchiveFolder = "system.sav";
            // A fixed path on drive C, used whatever the system drive is.
            SourceFolder = "C:\\system.sav\\logs";
            SourceFilter = "WWAN*.*";
            uint ret3 = base.Collect();
            return ret2 | ret3 | uiRet;
        }
    }

    /// <summary>
    /// Collects Windows Error Reporting local dump files for a set of executable names, and through
    /// EnableAppCrashDump creates the LocalDumps registry entries that make Windows write them. The
    /// names come from the config reader, with built-in arrays as fallback.
    /// </summary>
    internal sealed class CColItemAppCrashDump : CColItemFolder
    {
        public CColItemAppCrashDump(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, CVeldaLinDefines.cSWObjAppCrash)
        {
            // Dumps are searched in subfolders of the dump folder too.
            FileSearchOption = SearchOption.AllDirectories;
        }
        /// <summary>
        /// Reads the global DumpFolder from the LocalDumps root, then collects for the common list
        /// and for either the 64-bit or the 32-bit list, chosen by pointer size (8 bytes means a
        /// 64-bit process). The results are ORed, and an exception here is logged and returns what
        /// was gathered before it.
        /// </summary>
        public override uint Collect()
        {
            uint uiRetCode = 0;

            try
            {
                // Opened through the 64-bit view, as EnableAppCrashDump writes it. When the key is
                // missing this returns null, and the helper Collect then returns 0 for every list.
                RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(AppCrashDumpRegKeyRoot);

                // Global dump folder
                string strGlobalDumpFolder = GetRegValue(key, DumpFolderRegValName);

                // Read a config file for executable name(s).
                CBranoLinCfgReader cfg = new CBranoLinCfgReader();

                uiRetCode |= Collect(AppCrashDumpRegKeySW(ref cfg), ref key, ref strGlobalDumpFolder);
                uiRetCode |= Collect((IntPtr.Size == 8 ? AppCrashDumpRegKeySW64(ref cfg) : AppCrashDumpRegKeySW32(ref cfg)), ref key, ref strGlobalDumpFolder);

                key = null;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            return uiRetCode;
        }
        /// <summary>
        /// For each name, reads the DumpFolder of its LocalDumps subkey and falls back to the
        /// global folder when that reads empty; a name with neither is logged and skipped. For
        /// FDT.exe the filter becomes FDT.exe.*.dmp and the archive folder SW App Crash
        /// Dump\FDT.exe.
        /// </summary>
        private uint Collect(string[] strExeNames, ref RegistryKey key, ref string strGlobalDumpFolder)
        {
            uint uiRetCode = 0;

            // A missing LocalDumps key gives 0 without changing any properties.
            if (key == null) return uiRetCode;

            foreach (string strExeName in strExeNames)
            {
                try
                {
                    // Local dump folder
                    SourceFolder = GetRegValue(key.OpenSubKey(strExeName), DumpFolderRegValName);
                    if (SourceFolder.Length == 0) SourceFolder = strGlobalDumpFolder;
                    if (SourceFolder.Length == 0) throw new Exception("Empty local dump folder");

                    ArchiveFolder = "SW App Crash Dump\\" + strExeName;
                    SourceFilter = strExeName + ".*.dmp";

                    Console.WriteLine("Collecting {0}", SourceFilter);

                    uiRetCode |= base.Collect();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                }
            }
            return uiRetCode;
        }
        /// <summary>
        /// Creates or opens LocalDumps in the 64-bit view and a subkey for each name in the same
        /// lists Collect uses, filling in defaults through CheckDumpFolder. Returns true only when
        /// no step threw; the first exception stops the loop, keeps the keys already written and
        /// returns false. Writing under HKLM normally needs elevation.
        /// </summary>
        public static bool EnableAppCrashDump()
        {
            Console.WriteLine("Enabling JALDETO application crash dump");
            try
            {
                RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey key = baseKey.CreateSubKey(AppCrashDumpRegKeyRoot);

                // Create app-specific dump folder
                // Read a config file for executable name(s)
                CBranoLinCfgReader cfg = new CBranoLinCfgReader();

                foreach (string item in AppCrashDumpRegKeySW(ref cfg))
                {
                    Console.WriteLine("Creating application crash dump key '{0}'", item);
                    using (RegistryKey subKey = key.CreateSubKey(item))
                    {
                        CheckDumpFolder(subKey);
                    }
                }

                foreach (string item in (IntPtr.Size == 8 ? AppCrashDumpRegKeySW64(ref cfg) : AppCrashDumpRegKeySW32(ref cfg)))
                {
                    Console.WriteLine("Creating application crash dump key '{0}'", item);
                    using (RegistryKey subKey = key.CreateSubKey(item))
                    {
                        CheckDumpFolder(subKey);
                    }
                }

                key.Close();
                baseKey.Close();

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Writes DumpType 1 and DumpCount 10 only when those values are missing, so existing
        /// settings are kept. DumpFolder is read without expansion so the check below sees the raw
        /// stored text.
        /// </summary>
        private static void CheckDumpFolder(RegistryKey key)
        {
            if (key.GetValue(DumpTypeRegValName) == null)
            {
                key.SetValue(DumpTypeRegValName, 1, RegistryValueKind.DWord);
            }
            if (key.GetValue(DumpCountRegValName) == null)
            {
                key.SetValue(DumpCountRegValName, 10, RegistryValueKind.DWord);
            }

            // Reset the dump folder if missing or not in an expandable form
            object objFolder = key.GetValue(DumpFolderRegValName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            bool bReset = (objFolder == null);
            if (!bReset)
            {
                string strFolder = objFolder.ToString();
                // Resets the folder when the value starts with a quote, or when it uses a %
                // variable anywhere but at the start. It also resets a value starting with % whose
                // third and fourth characters are ":\". Only a value with no %, or one beginning
                // with a variable, is kept as it stands; so is an empty value.
                bReset = strFolder.StartsWith("\"") || (strFolder.Contains("%") && (strFolder[0] != '%' || (strFolder.Length > 3 && strFolder[2] == ':' && strFolder[3] == '\\')));
            }
            if (bReset)
            {
                // Stored as ExpandString so the %PROGRAMDATA% variable in the default is expanded
                // when the value is read.
                key.SetValue(DumpFolderRegValName, DefaultDumpFolderRegVal, RegistryValueKind.ExpandString);
                key.Flush();
            }

            // Create the dump folder if it does not exist yet
            objFolder = key.GetValue(DumpFolderRegValName);
            if (objFolder != null)
            {
                string strFolder = objFolder.ToString();
                if (!strFolder.Contains("%") && !Directory.Exists(strFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(strFolder);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Fallback common names used when the config reader's GetList throws for CommonExeNames.
        /// </summary>
        private static string[] m_arrSWCommonExeNames = {   "BinUpdater.exe",
                                                            "FDT.exe",
                                                            "FDT2.exe",
                                                            "FwUpdater.exe",
                                                            "GobiApi.exe",
                                                            "GobiDiagnostics.exe",
                                                            "GobiQDLService.exe",
                                                            "gpsapp.exe",
                                                            "IERA.exe",
                                                            "MBTT.exe",
                                                            "Skylight.exe",
                                                            "swiapimux.exe",
                                                            "swiapimuxx.exe",
                                                            "swidevinfo.exe",
                                                            "BranoLin.exe",
                                                            "JaldetoDUStarter.exe",
                                                            "JaldetoCardDetectSvc.exe",
                                                            "JaldetoLanAutoConnectSvc.exe",
                                                            "JaldetoService.exe",
                                                            "JaldetoTMApp.exe",
                                                            "SWLogCollector.exe",
                                                            "tru-install.exe",
                                                            "truupdater.exe",
                                                            "wahelper.exe",
                                                            "watcher.exe"
                                                         };

        /// <summary>
        /// Fallback names used in a 32-bit process when GetList throws for 32BitExeNames.
        /// </summary>
        private static string[] m_arrSW32BitExeNames = {    "drvinst.exe",
                                                           "drvinstaller.exe",
                                                           "SkylightSvc.exe",
                                                           "JaldetoCardDetect.exe"
                                                       };

        /// <summary>
        /// Fallback names used in a 64-bit process when GetList throws for 64BitExeNames.
        /// </summary>
        private static string[] m_arrSW64BitExeNames = {   "drvinst64.exe",
                                                           "drvinstall64.exe",
                                                           "repairdriver64.exe",
                                                           "SkylightSvc64.exe",
                                                           "JaldetoCardDetect64.exe"
                                                        };

        /// <summary>
        /// Returns the config list, or the built-in array when GetList throws; any other result
        /// from GetList is used as it is.
        /// </summary>
        private static string[] AppCrashDumpRegKeySW(ref CBranoLinCfgReader cfg)
        {
            try
            {
                return cfg.GetList("CommonExeNames");
            }
            catch (Exception)
            {
                return m_arrSWCommonExeNames;
            }
        }
        private static string[] AppCrashDumpRegKeySW32(ref CBranoLinCfgReader cfg)
        {
            try
            {
                return cfg.GetList("32BitExeNames");
            }
            catch (Exception)
            {
                return m_arrSW32BitExeNames;
            }
        }
        private static string[] AppCrashDumpRegKeySW64(ref CBranoLinCfgReader cfg)
        {
            try
            {
                return cfg.GetList("64BitExeNames");
            }
            catch (Exception)
            {
                return m_arrSW64BitExeNames;
            }
        }

        /// <summary>
        /// Path relative to HKLM, shared by Collect and EnableAppCrashDump so both read and write
        /// the same key.
        /// </summary>
        internal static string AppCrashDumpRegKeyRoot
        {
            get
            {
                return "Software\\Microsoft\\Windows\\Windows Error Reporting\\LocalDumps";
            }
        }
        private static string DumpTypeRegValName
        {
            get
            {
                return "DumpType";
            }
        }
        private static string DumpCountRegValName
        {
            get
            {
                return "DumpCount";
            }
        }
        private static string DumpFolderRegValName
        {
            get
            {
                return "DumpFolder";
            }
        }
        private static string DefaultDumpFolderRegVal
        {
            get
            {
                return "%PROGRAMDATA%\\JalleTro\\CrashDumps";
            }
        }
    }

    /// <summary>
    /// While open, sends all Console output to a log file in the temp folder, starting it with a
    /// header of system facts, installed product versions and WMI property dumps.
    /// </summary>
    internal sealed class CVeldaLinLog
    {
        /// <summary>
        /// FileMode.Create truncates a log left by an earlier run. The previous Console.Out is
        /// saved before SetOut so Close can restore it, and everything after SetOut, including this
        /// header, goes to the file.
        /// </summary>
        public CVeldaLinLog()
        {
            m_logFile = new FileStream(LogPath, FileMode.Create);
            m_oldTextWriter = Console.Out;
            m_newTextWriter = new StreamWriter(m_logFile);
            Console.SetOut(m_newTextWriter);
            Console.WriteLine(DateTime.Now.ToString());
            Console.WriteLine();
            // Log OS info
            Console.WriteLine(Environment.OSVersion.ToString() + (Environment.OSVersion.ServicePack.Length > 0 ? " SP" : "") + Environment.OSVersion.ServicePack + (Environment.Is64BitOperatingSystem ? " (x64)" : " (Win32)"));
            Console.WriteLine(".NET version used: " + Environment.Version.ToString());
            Console.WriteLine();
            Console.WriteLine(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ToString());
            Console.WriteLine((IntPtr.Size == 8 ? "64" : "32") + "-bit process");
            // Checks whether the current token is in the Administrators role, which decides the
            // text logged here.
            Console.WriteLine("Run with " + (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) ? "" : "non-") + "elevatated privilege");
            Console.WriteLine();
            // LogInfo drops null or empty results, so a product that is not installed adds no
            // line.
            LogInfo("Skylight version", RetrieveSkylightInstallInfo(VersionName));
            LogInfo("Skylight location", RetrieveSkylightInstallLocation());
            LogInfo("Skylight installed on", RetrieveSkylightInstallInfo(InstallDate));
            LogInfo("QMI Driver version", RetrieveInstallInfo(DriverInstallerKeyQmi, VersionName));
            LogInfo("QMI Driver installed on", RetrieveInstallInfo(DriverInstallerKeyQmi, InstallDate));
            LogInfo("SDX55 Driver version", RetrieveInstallInfo(DriverInstallerKeySdx55, VersionName));
            LogInfo("SDX55 Driver installed on", RetrieveInstallInfo(DriverInstallerKeySdx55, InstallDate));

            LogSysInfo("Computer System", "Win32_ComputerSystem");
            LogSysInfo("Processor", "Win32_Processor");
            LogSysInfo("Baseboard", "Win32_Baseboard");
            LogSysInfo("Operating System", "Win32_OperatingSystem");
            LogSysInfo("Network Adapter Configuration", "Win32_NetworkAdapterConfiguration");
            LogSysInfo("Logical Disk(s)", "Win32_Logicaldisk");
            LogSysInfo("MS SMBios", "Win32_SMBIOSMemory");
            Console.WriteLine();
        }
        /// <summary>
        /// Restores the saved writer, then flushes and closes the log writer, which also closes the
        /// file stream under it. A second call does nothing because m_newTextWriter is nulled.
        /// </summary>
        public void Close()
        {
            if (m_newTextWriter != null)
            {
                Console.SetOut(m_oldTextWriter); m_oldTextWriter = null;
                m_newTextWriter.Flush(); m_newTextWriter.Close(); m_newTextWriter = null;
            }
            m_logFile = null;
        }

        /// <summary>
        /// File name of the log; LogPath joins it to the temp folder, giving %TEMP%\VeldaLin.log.
        /// </summary>
        public static string Log
        {
            get
            {
                return m_strLog;
            }
        }
        public static string LogPath
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), Log);
            }
        }

        #region Private methods
        /// <summary>
        /// Prints every instance of the WMI class, one property per line as name, tab, value,
        /// skipping null values and values whose text is empty; errors are logged under the
        /// heading.
        /// </summary>
        private void LogSysInfo(string strTitle, string strClassName)
        {
            Console.WriteLine();
            Console.WriteLine("--- {0} ---", strTitle);

            try
            {
                ManagementClass mc = new ManagementClass(strClassName);
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    foreach (PropertyData pi in mo.Properties)
                    {
                        if (pi.Value != null && pi.Value.ToString().Length > 0)
                        {
                            Console.WriteLine("{0}:\t{1}", pi.Name, pi.Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        // The following 2 methods list the WMI namespaces and classes of the local system.
        private static List<string> GetWmiNamespaces(string root)
        {
            // Walks __namespace instances depth first, adding each child path and then its
            // descendants, and sorts the list before returning. A ManagementException is logged,
            // and the entries gathered so far are still returned.
            List<string> ns = new List<string>();

            try
            {
                ManagementClass namespaceClass = new ManagementClass(new ManagementScope(root), new ManagementPath("__namespace"), null);
                foreach (ManagementObject ManagementObj in namespaceClass.GetInstances())
                {
                    string nsName = root + "\\" + ManagementObj["Name"].ToString();
                    ns.Add(nsName);

                    List<string> subNS = GetWmiNamespaces(nsName);
                    if (subNS.Count > 0)
                    {
                        ns.AddRange(subNS);
                    }
                }
            }
            catch (ManagementException e)
            {
                Console.WriteLine(e.Message);
            }
            ns.Sort();
            return ns;
        }

        private static List<string> GetClassNamesWithinWmiNamespace(string wmiNamespaceName)
        {
            List<string> classNames = new List<string>();

            ManagementObjectSearcher mos = new ManagementObjectSearcher(new ManagementScope(wmiNamespaceName),
                                                                        new WqlObjectQuery("SELECT * FROM meta_class"));

            foreach (ManagementClass wmiClass in mos.Get())
            {
                string[] arrPathParts = wmiClass.ToString().Split(':');
                // A class object's text is its WMI path, so the part after the first colon is the
                // class name; \\PC\root\cimv2:Win32_Process gives Win32_Process.
                classNames.Add(arrPathParts[1]);
            }
            classNames.Sort();

            return classNames;
        }

        private void LogInfo(string strTitle, string strInfo)
        {
            if (strInfo != null && strInfo.Length > 0)
            {
                Console.WriteLine("{0}: {1}", strTitle, strInfo);
            }
        }

        public static string RetrieveSkylightInstallLocation()
        {
            // Try the installation key and uninstall path
            string strSkylightUninstall = RetrieveInstallInfo(SkylightInstaller, UninstallString);
            if (strSkylightUninstall == null)
            {
                return RetrieveSkylightInstallInfo(InstallLocationName);
            }
            return Path.GetDirectoryName(strSkylightUninstall.Trim('"'));
        }

        /// <summary>
        /// Tries four sources in turn and stops at the first non-null value; null means none of
        /// them had the value.
        /// </summary>
        private static string RetrieveSkylightInstallInfo(string strInfoName)
        {
            // Check the 'new' install key first.
            string strRet = RetrieveInstallInfo(SkylightInstaller, strInfoName);
            // Now check the 'old' key - we have to find it based on an upgrade code
            if (strRet == null)
            {
                strRet = RetrieveSkylightInfo(SkylightInstaller, strInfoName);
            }
            // Now check the 'old' key - Watcher 3.7 and below we have to find it based on an upgrade code
            if (strRet == null)
            {
                strRet = RetrieveSkylightInfo(WatcherUpgradeCode, strInfoName);
            }
            // Now check the 'old' key - pre 2.10 versions
            if (strRet == null)
            {
                strRet = RetrieveSkylightInfo(WatcherUpgradeCodeOld, strInfoName);
            }
            return strRet;
        }

        /// <summary>
        /// Opens the named Uninstall subkey read-only in the 64-bit view of HKLM. Returns null when
        /// the key or value is missing or on any error, and otherwise the value as a string.
        /// </summary>
        private static string RetrieveInstallInfo(string strUinstallKey, string strInfoName)
        {
            try
            {
                RegistryKey rkUninstall = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + strUinstallKey, false);

                if (rkUninstall == null) return null;

                object objInfo = rkUninstall.GetValue(strInfoName);

                return (objInfo != null ? objInfo.ToString() : null);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Opens HKCR\Installer\UpgradeCodes\&lt;code&gt; and takes the first value name at least
        /// 32 characters long as a packed product code. It converts that name with DecodeAppCode
        /// and reads the product's Uninstall entry; later value names are never tried, even if that
        /// lookup returns null.
        /// </summary>
        private static string RetrieveSkylightInfo(string strUpgradeCode, string strInfo)
        {
            try
            {
                RegistryKey rkUpgradeCodes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64).OpenSubKey(@"Installer\UpgradeCodes\" + strUpgradeCode, false);

                if (rkUpgradeCodes == null) return null;

                string[] arrPdtCodes = rkUpgradeCodes.GetValueNames();

                foreach (string strPdtCode in arrPdtCodes)
                {
                    if (strPdtCode.Length >= 32)
                    {
                        return RetrieveInstallInfo(DecodeAppCode(strPdtCode), strInfo);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Rearranges a packed 32-character code into braced GUID form. Characters 0-7, 8-11 and
        /// 12-15 are each reversed, and the last sixteen are taken in swapped pairs (17,16,19,18
        /// and so on), with dashes giving groups of 8, 4, 4, 4 and 12; input starting ABCDEFGH
        /// gives {HGFEDCBA-. A shorter string throws, which the caller's length check avoids.
        /// </summary>
        private static string DecodeAppCode(string c)
        {
            return
                new string(
                new char[]{	'{', 
					c[7],	c[6],	c[5],	c[4],	c[3],	c[2],	c[1],	c[0], '-', 
					c[11],	c[10],	c[9],	c[8], '-', 
					c[15],	c[14],	c[13],	c[12], '-', 
					c[17],	c[16],	c[19],	c[18], '-', 
					c[21],	c[20],	c[23],	c[22],	c[25],  c[24],	c[27],	c[26],	c[29],	c[28],	c[31],	c[30],	'}', '\0'});
        }

        /// <summary>
        /// Used both as an Uninstall subkey name and as the key name under UpgradeCodes.
        /// </summary>
        private static string SkylightInstaller
        {
            get
            {
                return "JalleTro Skylight";
            }
        }
        /// <summary>
        /// Packed upgrade code tried third by RetrieveSkylightInstallInfo.
        /// </summary>
        private static string WatcherUpgradeCode
        {
            get
            {
                return "3D3DF1A0091DD4B44A30BFB23D6E6E60";
            }
        }
        /// <summary>
        /// Packed upgrade code tried last.
        /// </summary>
        private static string WatcherUpgradeCodeOld
        {
            get
            {
                return "56E5DC04CECB0B64AA8CE9C8A38B789E";
            }
        }
        /// <summary>
        /// Uninstall subkey name read for the driver version and install date lines.
        /// </summary>
        private static string DriverInstallerKeyQmi
        {
            get
            {
                return "SWIQMIDrvInstaller";
            }
        }
        private static string DriverInstallerKeySdx55
        {
            get
            {
                return "JALDETOSdx55DrvInstaller";
            }
        }
        /// <summary>
        /// Value name whose directory RetrieveSkylightInstallLocation uses first.
        /// </summary>
        private static string UninstallString
        {
            get
            {
                return "UninstallString";
            }
        }
        private static string InstallLocationName
        {
            get
            {
                return "InstallLocation";
            }
        }
        private static string VersionName
        {
            get
            {
                return "DisplayVersion";
            }
        }
        private static string InstallDate
        {
            get
            {
                return "InstallDate";
            }
        }
        #endregion

        #region Member variable declarations
        /// <summary>
        /// Static so LogPath can be built before any instance exists.
        /// </summary>
        private static string m_strLog = "VeldaLin.log";
        /// <summary>
        /// Not used after construction; the writer's Close closes the stream, and Close only drops
        /// this reference.
        /// </summary>
        private FileStream m_logFile = null;
        private TextWriter m_oldTextWriter = null;
        private TextWriter m_newTextWriter = null;
        #endregion
    }
    #endregion
}
