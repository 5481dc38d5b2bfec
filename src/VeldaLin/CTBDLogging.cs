using System;
using Microsoft.Win32;

namespace VeldaLin
{
    /// <summary>
    /// Raises the TBD trace flags of the vendor's components to the maximum while the tool runs.
    /// Each component is a subkey of the TBD key, whose DWORD value holds its flags. The original
    /// values are saved under the backup key and put back on exit, unless RestoreOnExit was
    /// cleared by KeepLoggingChange.
    /// </summary>
    internal abstract class CTBDLogging
    {
        private bool m_bRestoreOnExit;

        public CTBDLogging(bool bLogApiReadset)
        {
            m_bRestoreOnExit = true;
            // The subclasses fall back to their own arrays when the config has no list.
            CBranoLinCfgReader cfg = new CBranoLinCfgReader();
            SetMaxLogging(GetStrSubKeys(ref cfg));
            // The API components log their read-only sets only on request.
            if (bLogApiReadset)
            {
                SetMaxLogging(GetStrSubKeysNoRead(ref cfg));
            }
        }

        /// <summary>
        /// Runs when the engine is collected or the process ends.
        /// </summary>
        ~CTBDLogging()
        {
            if (RestoreOnExit)
            {
                RestoreLogging();
            }
        }

        protected abstract string FullTBDKey();
        protected abstract string FullTBDBackupKey();
        protected abstract RegistryKey GetRootKey();
        protected abstract string[] GetStrSubKeys(ref CBranoLinCfgReader cfg);
        protected abstract string[] GetStrSubKeysNoRead(ref CBranoLinCfgReader cfg);

        public static string CurrentUserTBDKey { get { return "SOFTWARE\\JalleTro\\TBD"; } }
        public static string CurrentUserTBDBackupKey { get { return "SOFTWARE\\JalleTro\\TBD Backup"; } }
        public static string LocalMachineTBDKey { get { return "SOFTWARE\\JalleTro\\TBD"; } }
        public static string LocalMachineTBDBackupKey { get { return "SOFTWARE\\JalleTro\\TBD Backup"; } }

        public bool RestoreOnExit
        {
            get
            {
                return m_bRestoreOnExit;
            }
            set
            {
                m_bRestoreOnExit = value;
            }
        }

        /// <summary>
        /// Saves each original under the backup key, unless a backup of it is already there: an
        /// earlier run kept its change, and that backup still holds the true original.
        /// </summary>
        private void SetMaxLogging(string[] arrSubKeys)
        {
            try
            {
                RegistryKey root = GetRootKey();
                RegistryKey keyTBD = root.CreateSubKey(FullTBDKey());
                RegistryKey keyBackup = root.CreateSubKey(FullTBDBackupKey());
                foreach (string strSubKey in arrSubKeys)
                {
                    try
                    {
                        RegistryKey key = keyTBD.CreateSubKey(strSubKey);
                        if (keyBackup.GetValue(strSubKey) == null)
                        {
                            object objOriginal = key.GetValue(FlagsValueName);
                            if (objOriginal == null)
                            {
                                keyBackup.SetValue(strSubKey, MissingValue, RegistryValueKind.String);
                            }
                            else
                            {
                                keyBackup.SetValue(strSubKey, objOriginal, RegistryValueKind.DWord);
                            }
                        }
                        key.SetValue(FlagsValueName, unchecked((int)0xFFFFFFFF), RegistryValueKind.DWord);
                        key.Flush();
                        key.Close();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }
                }
                keyBackup.Flush();
                keyBackup.Close();
                keyTBD.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Puts the saved values back, removes the ones that had not existed, and deletes the
        /// backup key.
        /// </summary>
        private void RestoreLogging()
        {
            try
            {
                RegistryKey root = GetRootKey();
                RegistryKey keyBackup = root.OpenSubKey(FullTBDBackupKey());
                if (keyBackup == null)
                {
                    return;
                }
                RegistryKey keyTBD = root.CreateSubKey(FullTBDKey());
                foreach (string strSubKey in keyBackup.GetValueNames())
                {
                    try
                    {
                        RegistryKey key = keyTBD.CreateSubKey(strSubKey);
                        if (keyBackup.GetValueKind(strSubKey) == RegistryValueKind.DWord)
                        {
                            key.SetValue(FlagsValueName, keyBackup.GetValue(strSubKey), RegistryValueKind.DWord);
                        }
                        else
                        {
                            key.DeleteValue(FlagsValueName, false);
                        }
                        key.Flush();
                        key.Close();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }
                }
                keyBackup.Close();
                keyTBD.Close();
                root.DeleteSubKeyTree(FullTBDBackupKey());
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        private static string FlagsValueName { get { return "TraceFlags"; } }
        private static string MissingValue { get { return "missing"; } }
    }
}
