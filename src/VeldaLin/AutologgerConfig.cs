/*
 * Writes and reads Windows ETW AutoLogger settings in the registry for three fixed trace sessions,
 * each set up in the constructor with a name, a log file name and two GUID strings. AddALConfig
 * creates each session key under the AutoLogger path of the 64-bit HKEY_LOCAL_MACHINE view and
 * fills it from the shared default fields. It also adds a subkey named by a GUID that holds the
 * enable settings. CheckALConfigPresent and IsALEnabled look only at the first session's key, and
 * EnableDisableAutoLogger uses that check to choose between rewriting Start alone and writing the
 * whole configuration. Every registry method swallows exceptions, so failures show up only as
 * false or as settings left unwritten.
 */
using System;
using Microsoft.Win32;

namespace VeldaLin
{
    class AutologgerConfig
    {
        /// <summary>
        /// Holder for the four strings that describe one session; the constructor starts each as an
        /// empty string rather than null.
        /// </summary>
        internal class Sessions
        {
            internal Sessions()
            {
                m_session = "";
                m_sessionGuid = "";
                m_sessionLogFileName = "";
                m_GUID = "";
            }
            private string m_session;
            private string m_sessionGuid;
            private string m_sessionLogFileName;
            /// <summary>
            /// Written as the GUID value inside the session key, while m_sessionGuid names the
            /// subkey beneath it (see AddALConfig).
            /// </summary>
            private string m_GUID;

            public string Session
            {
                get { return m_session; }
                set { m_session = value; }
            }
            public string SessionGuid
            {
                get { return m_sessionGuid; }
                set { m_sessionGuid = value; }
            }
            public string SessionLogFileName
            {
                get { return m_sessionLogFileName; }
                set { m_sessionLogFileName = value; }
            }
            public string GUID
            {
                get { return m_GUID; }
                set { m_GUID = value; }
            }
        }

        // https://learn.microsoft.com/en-us/windows/win32/etw/logfilemode-constants
        // WMISession default values
        private int m_clockType = 0x00000001; // ETW_DEFAULT_CLOCK 0x00000001; // Default is QueryPerformanceCounter (QPC)
        /// <summary>
        /// The combined value is 0x10000002, i.e. 268435458, written as one DWORD.
        /// </summary>
        private int m_logFileMode = 0x10000000 | 0x00000002; // EVENT_TRACE_INDEPENDENT_SESSION_MODE  0x10000000 |
                                                             // EVENT_TRACE_FILE_MODE_CIRCULAR         0x00000002 // Create a circular log file
        private int m_maxFileSize = 256;  // 256 MB
        /// <summary>
        /// Written as Start, where 1 has ETW start the session at boot; EnableDisableAutoLogger can
        /// overwrite it, and the new value then stays for later AddALConfig calls on this instance.
        /// </summary>
        private int m_start = 1;
        private int m_status = 0;
        private int m_fileMax = 5; // 5 files
        private int m_fileCounter = 0; // Autologger sets the FileCounter value to the number of log files associated
                                       // with the log session when the log session terminates names such as <logfile>_000001.etl.
                                       // 0 disables FileCounter feature.
        private int m_flushTimer = 25; // seconds
        /// <summary>
        /// Each buffer has the BufferSize of 1024 KB written in AddALConfig, so 200 buffers can
        /// hold up to about 200 MB in memory per session.
        /// </summary>
        private int m_minimumBuffers = 100;
        private int m_maximumBuffers = 200;

        //Autologger Provider {GUID} subkey content
        private int m_sessionSubKeyEnabled = 1;
        /// <summary>
        /// 0xFFFF is 65535, so only the low 16 bits of the flag word are set.
        /// </summary>
        private int m_sessionSubKeyEnableFlags = 0xFFFF;  // All flags
        private int m_sessionSubKeyEnableLevel = 5; // Max level 5, Verbose

        /// <summary>
        /// Replaces the three-slot array from the field initializer with filled entries and sets
        /// every setting to its default; sessions[0] matters most, because the presence and enabled
        /// checks look at it alone.
        /// </summary>
        public AutologgerConfig()
        {
            sessions = new Sessions[3];
            sessions[0] = new Sessions();
            sessions[0].Session = "Swmhi";
            sessions[0].SessionGuid = "{B711F065-DC3B-4D7C-9C25-1F3BFA4AAF66}";
            sessions[0].SessionLogFileName = "jaldeto_mhitrace_autologger.etl";
            sessions[0].GUID = "{C0C6E91B-A3AE-4CE8-A143-86EF59E92429}";

            sessions[1] = new Sessions();
            sessions[1].Session = "Swnet";
            sessions[1].SessionGuid = "{356297b5-5d26-4f97-bc0b-20dd5dbe3938}";
            sessions[1].SessionLogFileName = "jaldeto_nettrace_autologger.etl";
            sessions[1].GUID = "{291E196C-7B21-4543-91F4-33C73C2E5749}";

            sessions[2] = new Sessions();
            sessions[2].Session = "Swser";
            sessions[2].SessionGuid = "{5F02CA82-B28B-4a95-BA2C-FBED52DDD3DC}";
            sessions[2].SessionLogFileName = "jaldeto_sertrace_autologger.etl";
            sessions[2].GUID = "{DB87F4F0-9EA3-4307-ADB4-D9D0144B4782}";

            m_clockType = 1; // ETW_DEFAULT_CLOCK;                 // Default is QueryPerformanceCounter (QPC)
            m_logFileMode = 0x10000000 | 0x00000002; // EVENT_TRACE_INDEPENDENT_SESSION_MODE  0x10000000 | EVENT_TRACE_FILE_MODE_CIRCULAR         0x00000002 // Create a circular log file
            m_maxFileSize = 256;            // 256 MB
            m_start = 1;
            m_status = 0;
            m_fileMax = 5;
            m_fileCounter = 0;              // Autologger sets the FileCounter value to the number of log files associated
                                            // with the log session when the log session terminates names such as logfile_000001.etl.
                                            // 0 disables FileCounter feature.
            m_flushTimer = 25;              // seconds
            m_minimumBuffers = 100;
            m_maximumBuffers = 200;

            //Autologger Provider {GUID} subkey content
            m_sessionSubKeyEnabled = 1;
            m_sessionSubKeyEnableFlags = 0xFFFF; // all flags;
            m_sessionSubKeyEnableLevel = 5;  // Max level 5, Verbose
        }

        /// <summary>
        /// Textual hive prefix for callers that build a full path; the methods here open the hive
        /// through GetRootKey instead.
        /// </summary>
        public static string LocalMachineKey { get { return @"HKEY_LOCAL_MACHINE\"; } }
        /// <summary>
        /// Relative path below HKEY_LOCAL_MACHINE; the methods append a backslash and the session
        /// name to it.
        /// </summary>
        private static string ALKey { get { return @"SYSTEM\CurrentControlSet\Control\WMI\AutoLogger\"; } }
        public int ClockType { get { return m_clockType; } }
        public int LogFileMode { get { return m_logFileMode; } }
        public int MaxFileSize { get { return m_maxFileSize; } }
        public int Start { get { return m_start; } }
        public int Status { get { return m_status; } }
        public int FileMax { get { return m_fileMax; } }
        public int FileCounter { get { return m_fileCounter; } }
        public int FlushTimer { get { return m_flushTimer; } }
        public int MinimumBuffers { get { return m_minimumBuffers; } }
        public int MaximumBuffers { get { return m_maximumBuffers; } }

        public int SessionSubKeyEnabled { get { return m_sessionSubKeyEnabled; } }
        public int SessionSubKeyEnableFlags { get { return m_sessionSubKeyEnableFlags; } }
        public int SessionSubKeyEnableLevel { get { return m_sessionSubKeyEnableLevel; } }

        /// <summary>
        /// Every registry method dereferences each entry, so each must be non-null with a Session
        /// name; a null entry throws inside the try block, and the method then returns false or
        /// writes nothing further.
        /// </summary>
        public Sessions[] sessions = new Sessions[3];

        /// <summary>
        /// Indexes straight into sessions with no try block, so an index outside the array's bounds
        /// (0 to 2 as constructed) throws IndexOutOfRangeException to the caller.
        /// </summary>
        public Sessions this[int nIndex]
        {
            get { return sessions[nIndex]; }
            set { sessions[nIndex] = value; }
        }

        private RegistryKey GetRootKey() 
        {
            // Opens HKEY_LOCAL_MACHINE in its 64-bit view whatever the process bitness; nothing is
            // cached, so each call opens the hive anew.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }            

        public bool CheckALConfigPresent()
        {
            try
            {
                RegistryKey rootKey = GetRootKey();
                // Presence is judged by the first session only, so this returns true even when the
                // other two keys are missing; any exception, such as denied access, gives false
                // just like a missing key.
                RegistryKey key = rootKey.OpenSubKey(ALKey + "\\" + sessions[0].Session);
                if (key != null)
                {
                    key.Close();
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool IsALEnabled()
        {
            try
            {
                RegistryKey rootKey = GetRootKey();
                RegistryKey key = rootKey.OpenSubKey(ALKey + "\\" + sessions[0].Session);
                if (key != null)
                {
                    RegistryKey key1 = rootKey.OpenSubKey(ALKey + "\\" + sessions[0].Session);
                    if (key1 != null)
                    {
                        // GetValue returns a DWORD as an int, so a stored 1 becomes "1"; a missing
                        // value, 0, or any string other than "1" counts as disabled.
                        object keyValue = key1.GetValue("Start");
                        if (keyValue != null && keyValue.ToString() == "1")
                         {
                            key1.Close();
                            key.Close();
                            return true;
                        }
                        key1.Close();
                    }
                    key.Close();
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// CreateSubKey opens an existing key or creates it, so running this again overwrites the
        /// values in place. Sessions are written in array order, and an exception partway stops the
        /// loop, leaving earlier sessions complete and later ones untouched.
        /// </summary>
        public void AddALConfig()
        {
            try
            {
                for (int i = 0; i < sessions.Length; i++)
                {
                    RegistryKey key = GetRootKey().CreateSubKey(ALKey + "\\" + sessions[i].Session);
                    if (key != null)
                    {
                        //HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\WMI\Autologger
                        //jaldeto_mhitrace_autologger
                        key.SetValue("ClockType", m_clockType, RegistryValueKind.DWord);                        
                        // ExpandString keeps %SystemRoot% unexpanded in the registry, so it is
                        // resolved when the value is read, e.g. to
                        // C:\Windows\System32\LogFiles\WMI\ followed by the log file name on a
                        // typical install.
                        key.SetValue("FileName", @"%SystemRoot%\System32\LogFiles\WMI\" + sessions[i].SessionLogFileName, RegistryValueKind.ExpandString);                        
                        key.SetValue("GUID", sessions[i].GUID, RegistryValueKind.String);                        
                        key.SetValue("LogFileMode", m_logFileMode, RegistryValueKind.DWord);                        
                        key.SetValue("MaxFileSize", m_maxFileSize, RegistryValueKind.DWord);                        
                        key.SetValue("Start", m_start, RegistryValueKind.DWord);                        
                        key.SetValue("Status", m_status, RegistryValueKind.DWord);                        
                        key.SetValue("FileMax", m_fileMax, RegistryValueKind.DWord);                        
                        key.SetValue("FileCounter", m_fileCounter, RegistryValueKind.DWord);                        
                        key.SetValue("FlushTimer", m_flushTimer, RegistryValueKind.DWord);                        
                        key.SetValue("MinimumBuffers", m_minimumBuffers, RegistryValueKind.DWord);                        
                        key.SetValue("MaximumBuffers", m_maximumBuffers, RegistryValueKind.DWord);                        
                        // BufferSize has no backing field, so it is always written as 1024 and
                        // cannot be changed through this class.
                        key.SetValue("BufferSize", 1024, RegistryValueKind.DWord);
                        key.Close();
                    }
                    // The subkey below the session is named by SessionGuid and carries the enable
                    // settings ETW applies to that GUID when the session starts; Enabled 1, flags
                    // 0xFFFF and level 5 are the same for all three sessions.
                    RegistryKey key2 = GetRootKey().CreateSubKey(ALKey + "\\" + sessions[i].Session + "\\" + sessions[i].SessionGuid);
                    if (key2 != null)
                    {
                         key2.SetValue("Enabled", m_sessionSubKeyEnabled, RegistryValueKind.DWord);                        
                         key2.SetValue("EnableFlags", m_sessionSubKeyEnableFlags, RegistryValueKind.DWord);                        
                         key2.SetValue("EnableLevel", m_sessionSubKeyEnableLevel, RegistryValueKind.DWord);
                    }
                    key2.Close();
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Writes EnableDisable as Start for every session: 1 starts the sessions at next boot and
        /// 0 stops them. When the configuration is absent, the defaults are written with Start set
        /// to the argument.
        /// </summary>
        public void EnableDisableAutoLogger(int EnableDisable = 1)
        {
            // Errors are swallowed here as in the other methods, so the caller cannot tell whether
            // Start was written.
            try
            {
                // Only the first session's key decides the branch. If it exists, the others get
                // Start alone, and CreateSubKey creates any that is missing with no other values.
                if (CheckALConfigPresent())
                {
                    for (int i = 0; i < sessions.Length; i++)
                    {
                        RegistryKey key = GetRootKey().CreateSubKey(ALKey + "\\" + sessions[i].Session);
                        if (key != null)
                        {
                            //HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\WMI\Autologger
                            //jaldeto_mhitrace_autologger
                            key.SetValue("Start", EnableDisable, RegistryValueKind.DWord);                            
                        }
                        key.Close();
                    }
                }
                else
                {
                    // m_start keeps the argument afterwards, so a later AddALConfig on this
                    // instance writes it again.
                    m_start = EnableDisable;
                    AddALConfig();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
