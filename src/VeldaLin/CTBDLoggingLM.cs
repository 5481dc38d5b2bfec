using System;
using Microsoft.Win32;

namespace VeldaLin
{
    /// <summary>
    /// This class encapsulates setting the TBD flags for logging in the registry for a Local Machine
    /// </summary>
    internal sealed class CTBDLoggingLM : CTBDLogging // Local machine TBD 
    {
        // Note that these arrays need to remain in memory during the lifetime of this component...

        string[] strSubKeys = {  "SkylightSvc", "JaldetoCardDetect", "JaldetoCardDetectX","JaldetoCardDetectSvc","JaldetoService", "JaldetoWifiMgr" };
        
        /// <summary>
        /// These are used when the config reader has no LoggingKeyLMNoRead list.
        /// </summary>
        string[] strSubKeysNoRead = { "JaldetoApiInterface" , "JaldetoApiInterfaceX", "JaldetoApiMux","JaldetoApiMuxX" };

        public CTBDLoggingLM(bool bLogApiReadset) : base(bLogApiReadset) { }

        // implementation of base class methods
        protected override string FullTBDKey() { return CTBDLogging.LocalMachineTBDKey; }
        protected override string FullTBDBackupKey() { return CTBDLogging.LocalMachineTBDBackupKey; }
        /// <summary>
        /// Writing under LocalMachine needs elevation, which is why the engine only creates this
        /// class when the process is elevated.
        /// </summary>
        protected override RegistryKey GetRootKey() { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); }
        protected override string[] GetStrSubKeys(ref CBranoLinCfgReader cfg){ try { return cfg.GetList("LoggingKeyLM"); } catch(Exception){ return strSubKeys;} }
        protected override string[] GetStrSubKeysNoRead(ref CBranoLinCfgReader cfg){ try { return cfg.GetList("LoggingKeyLMNoRead"); }catch(Exception){ return strSubKeysNoRead;} }
    }
}
