/*
 * Base for collectors that dump one registry subtree into a temp text file and archive it using
 * the temp-file collector. A subclass sets RegKey as a full path starting with a hive name, plus
 * RegFileName and ArchiveFolder. Collect then opens the hive in its 64-bit view, opens the subkey
 * read-only, writes it with EnumKey, closes the file and hands off to base.Collect. A key that
 * does not exist still produces an empty file, which is archived like any other.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.IO.Compression;
using Microsoft.Win32.SafeHandles;
using System.Security.Permissions;

namespace VeldaLin
{ 
    abstract class CColItemRegKey : CColItemTempFile
    {
        /// <summary>
        /// Holds the full path including the hive prefix and is only assigned through the validated
        /// RegKey setter.
        /// </summary>
        string m_strKey;

        public CColItemRegKey(ref ZipArchive zipPackage, ref System.Threading.ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart, uint uiObjItemMask)
            : base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, uiObjItemMask)
        {

        }

        protected string RegKey
        {
            get
            {
                return m_strKey;
            }

            set
            {
                // Each prefix includes the trailing backslash, so a bare hive name such as
                // "HKEY_LOCAL_MACHINE" is rejected. A null value throws from StartsWith.
                if (value.StartsWith(@"HKEY_LOCAL_MACHINE\") ||
                    value.StartsWith(@"HKEY_CURRENT_USER\") ||
                    value.StartsWith(@"HKEY_USERS\") ||
                    value.StartsWith(@"HKEY_CLASSES_ROOT\") ||
                    value.StartsWith(@"HKEY_CURRENT_CONFIG\"))
                {
                    m_strKey = value;
                }
                else
                {
                    // Because subclasses set RegKey in their constructors, a bad path makes
                    // construction fail.
                    throw new ArgumentException("Invalid regkey");

                }
            }
        }

        protected string RegFileName
        {
            get
            {
                return SourceFilter;
            }

            set
            {
                // For example, "Dot NET Info" becomes "Dot NET Info.reg.txt", while a name already
                // ending in ".reg.txt" is kept as is. The result is stored as SourceFilter, so the
                // folder collector looks for exactly this file name.
                string strRegFileExt = ".reg.txt";
                if (value.EndsWith(strRegFileExt))
                {
                    SourceFilter = value;
                }
                else
                {
                    SourceFilter = value + strRegFileExt;
                }
            }
        }

        /// <summary>
        /// Gets the base registry key for the given hive (registry root)
        /// </summary>
        protected RegistryKey RegRoot
        {
            get
            {
                // The Registry64 view reads the 64-bit registry on a 64-bit OS even from a 32-bit
                // process; on a 32-bit OS the normal view is used.
                if (m_strKey.StartsWith(@"HKEY_LOCAL_MACHINE\"))
                {
                    return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else if (m_strKey.StartsWith(@"HKEY_CURRENT_USER\"))
                {
                    return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                }
                else if (m_strKey.StartsWith(@"HKEY_USERS\"))
                {
                    return RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
                }
                else if (m_strKey.StartsWith(@"HKEY_CLASSES_ROOT\"))
                {
                    return RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
                }
                else if (m_strKey.StartsWith(@"HKEY_CURRENT_CONFIG\"))
                {
                    return RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig, RegistryView.Registry64);
                }
                else
                {
                    throw new ArgumentException("Invalid regkey");
                }
            }
        }

        /// <summary>
        /// Recurses depth first, writing the key name in brackets, then each value as
        /// 'name'=kind:'data', binary data as hex bytes and multi-strings comma separated. A value
        /// or subkey that fails is logged and skipped, so one unreadable branch never stops the dump.
        /// </summary>
        protected void EnumKey(RegistryKey key, StreamWriter sw)
        {
            sw.WriteLine();
            // key.Name is the full path, for example "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET
            // Framework Setup".
            sw.WriteLine("[{0}]", key.Name);
            foreach (string strInKey in key.GetValueNames())
            {
                try
                {
                    object objValue = key.GetValue(strInKey);
                    // For example, bytes 0x01 0xAB are written as "01-AB".
                    if (objValue is byte[]) objValue = BitConverter.ToString((byte[])objValue);
                    // For example, a multi-string of "a" and "b" is written as "a, b".
                    if (objValue is string[]) objValue = string.Join(", ", (string[])objValue);
                    sw.WriteLine("'{0}'={1}:'{2}'", strInKey, key.GetValueKind(strInKey), objValue);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                }
            }
            foreach (string strSubKey in key.GetSubKeyNames())
            {
                try
                {
                    // Each subkey handle is disposed when its branch is finished, so only the
                    // handles along the current path stay open during the recursion.
                    using (RegistryKey subKey = key.OpenSubKey(strSubKey))
                    {
                        EnumKey(subKey, sw);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                }
            }
        }


        public override uint Collect()
        {
            // Reached when a subclass never set RegKey. Unlike the read errors below, this
            // exception escapes Collect.
            if (RegKey == null)
            {
                throw new ArgumentException("Invalid regkey");
            }

            // false overwrites any previous dump of the same name instead of appending to it.
            StreamWriter tempFileWriter = new StreamWriter(SourceFilterPath, false);
            try
            {

                // The hive prefix is cut at the first backslash. For example,
                // "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup" opens
                // "SOFTWARE\Microsoft\NET Framework Setup" read-only under the hive.
                using (RegistryKey rootKey = RegRoot)
                using (RegistryKey rkey = rootKey.OpenSubKey(m_strKey.Substring(m_strKey.IndexOf(@"\") + 1), false))
                {
                    // OpenSubKey returns null for a missing key, so nothing is written and the
                    // empty file is still archived.
                    if (rkey != null)
                    {
                        EnumKey(rkey, tempFileWriter);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            // The file must be closed before base.Collect searches the temp folder for it and
            // opens it.
            tempFileWriter.Flush();
            tempFileWriter.Close();
            tempFileWriter = null;
            /* collect from a temp file */
            return base.Collect();
        }
    }
}
