using System;

namespace VeldaLin
{
    /// <summary>
    /// Custom engine definitions that cannot be in the engine interface because of the MI automation interface
    /// </summary>
    public class CVeldaLinDefines
    {
        // Logs/Files (objects) to be collected or not collected

        /// <summary>
        /// Collection Objects categories (first 4 bits must be reserved)
        /// </summary>
        public const uint cSWCatApp = 0x01000000;   // Application category
        /// <summary>
        /// The category bits sit in the top byte, above every object bit, so masking with cSWCatAll
        /// never touches an object selection.
        /// </summary>
        public const uint cSWCatDrv = 0x02000000;   // Driver category
        public const uint cSWCatSys = 0x04000000;   // System category
        public const uint cSWCatAll = 0x0F000000;   // All categories

        /// <summary>
        /// Collection Objects bit filters
        /// </summary>
        public const uint cSWObjApp = 0x01;    // Log: Watcher (to add log: set the bit in the filter)
        public const uint cSWObjMSI = 0x02;  //    "      MSI
        public const uint cSWObjWebUpt = 0x04;  //    "      Web Updater  
        public const uint cSWObjBUT = 0x08;  //    "      BUT
        public const uint cSWObjDrv = 0x10;   //    "      Driver
        public const uint cSWObjDrvInst = 0x20;    //    "      Driver Install
        public const uint cSWObjSysCrash = 0x40;    //    "      System Crash
        public const uint cSWObjSysEvent = 0x80;    //    "      System Event
        public const uint cSWObjWer = 0x100;   //    "      WER
        public const uint cSWObjAppCrash = 0x200;   //    "      Win32 Errors application logs
        public const uint cSWObjSetupApi = 0x400;  //    "      SetupApi log of driver install
        public const uint cSWObjAutoplay = 0x800;  //    "      Autoplay log of device discovery
        public const uint cSWObjOSInfo = 0x1000;   //    "      System Info
        public const uint cSWObjIPCfg = 0x2000;   //    "      Windows IP
        public const uint cSWObjMbnInfo = 0x4000;   //    "      MBN info
        public const uint cSWObjProcs = 0x8000;   //    "      Processes list
        public const uint cSWObjSWCfg = 0x10000;   //    "      Software configuration (WatcherConfig.xml)
        public const uint cSWObjTcpip = 0x20000;   //    "      TCPIP setting files (lmhost and hosts)
        public const uint cSWObjDun = 0x40000;   //    "      Dialup Networking
        public const uint cSWObjDrvCfg = 0x80000;   //    "      Driver configuration (Device Manager info)
        public const uint cSWObjDevInfo = 0x100000;  //    "      Device Information from the modem         

        /// <summary>
        /// This covers bits 0x01 through cSWObjDevInfo 0x100000.
        /// </summary>
        public const uint cSWObjAll = 0x1FFFFF;      // All collection objects

        // Flags only bits (already registered service mapped into the highest part of the packed int)

        public const uint cSWObjEmbedded = 0x40000000; // Embedded elevated package
        /// <summary>
        /// No test of this bit appears in the collection code; the engine log item is always added.
        /// </summary>
        public const uint cSWObjColEngLog = 0x80000000; // Always on, for completeness (user already knows which files user changed for collection and that is logged)

    }
}
