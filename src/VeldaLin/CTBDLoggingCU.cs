using System;
using Microsoft.Win32;

namespace VeldaLin
{
    /// <summary>
    /// This class encapsulates settings the TBD flags for logging in the registry for a Current User
    /// </summary>
    internal sealed class CTBDLoggingCU : CTBDLogging // Current user TBD 
    {
        // Note that these arrays need to remain in memory during the lifetime of this component...

        string[] strSubKeys = {"BinUpdater", "CnsPlugin", "cxnmgr", "FDT", "FwUpdater", "GobiApi", "GobiDiagnostics",  // Avoidance of non-instrumented subkeys like ACPI Feature List    
                               "GpsUI", "MbnPlugIn", "PI_FirmwareDLL","PI_MSIDLL", "PI_WatcherDLL", "PI_WebUpdtDLL", "profmgr", "QmiPlugIn", 
                               "Skylight", "jaldeto_evdowrappermx", "JaldetoApiTransport", "JaldetoCardDetect","JaldetoCardDetectX", "JaldetoCDMA", "JaldetoCxnMgr", "JaldetoDevInfo", "JaldetoDialup", 
                               "JaldetoGSM", "JaldetoIOTA", "JaldetoOMADM", "JaldetoPhonebkUI", "JaldetoProcMonitor", "JaldetoProfileMgr", 
                               "JaldetoSDKWrapperRes", "JaldetoSMS", "JaldetoSMSUI", "JaldetoStatsDB", "JaldetoStrRes", "JaldetoTMApi", 
                               "JaldetoVoice", "JaldetoWifiMgr", "TRUUpdater", "Voice", "Watcher", "WebUpdtAPI" };

        /// <summary>
        /// These are used when the config reader has no LoggingKeyCUNoRead list.
        /// </summary>
        string[] strSubKeysNoRead = { "JaldetoApiInterface","JaldetoApiInterfaceX", "JaldetoApiMux","JaldetoApiMuxX" };

        public CTBDLoggingCU(bool bLogApiReadset) : base(bLogApiReadset) { }

        // implementation of base class methods
        protected override string FullTBDKey() { return CTBDLogging.CurrentUserTBDKey; }
        protected override string FullTBDBackupKey() { return CTBDLogging.CurrentUserTBDBackupKey; }
        /// <summary>
        /// The 64-bit view is opened so a 32-bit process reaches the same keys as 64-bit
        /// components.
        /// </summary>
        protected override RegistryKey GetRootKey() { return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64); }
        /// <summary>
        /// If the config list cannot be read, the built-in names are used instead. The arrays are
        /// fields so they can be returned as is.
        /// </summary>
        protected override string[] GetStrSubKeys(ref CBranoLinCfgReader cfg){ try { return cfg.GetList("LoggingKeyCU"); } catch(Exception){ return strSubKeys; } }
        protected override string[] GetStrSubKeysNoRead(ref CBranoLinCfgReader cfg){ try { return cfg.GetList("LoggingKeyCUNoRead"); } catch(Exception){ return strSubKeysNoRead; } }
    }
}
