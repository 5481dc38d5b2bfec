using System;
using System.IO.Compression;
using Microsoft.Win32;

namespace VeldaLin
{
    /// <summary>
    /// Base of every collection item. An item adds what it finds to the shared zip under
    /// ArchiveFolder, and Collect returns ObjItemMask when it added something, 0 otherwise.
    /// </summary>
    abstract class CCollectionItem
    {
        protected ZipArchive m_zipPackage;
        protected CallbackProgress m_delProgress;
        string m_strArchiveFolder;
        DateTime m_timeStart;
        uint m_uiObjItemMask;

        public CCollectionItem(ref ZipArchive zipPackage, ref CallbackProgress delProgress, ref DateTime timeStart, uint uiObjItemMask)
        {
            m_zipPackage = zipPackage;
            m_delProgress = delProgress;
            m_timeStart = timeStart;
            m_uiObjItemMask = uiObjItemMask;
            m_strArchiveFolder = "";
        }

        public abstract uint Collect();

        public virtual void Cleanup()
        {
        }

        /// <summary>
        /// Returns "" when the key is null or has no such value, so callers can test the length.
        /// </summary>
        protected string GetRegValue(RegistryKey key, string strName)
        {
            try
            {
                object objValue = (key == null) ? null : key.GetValue(strName);
                if (objValue != null)
                {
                    return objValue.ToString();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            return "";
        }

        protected string ArchiveFolder
        {
            set
            {
                m_strArchiveFolder = value;
            }
            get
            {
                return m_strArchiveFolder;
            }
        }

        protected DateTime ColStartTime
        {
            get
            {
                return m_timeStart;
            }
        }

        protected uint ObjItemMask
        {
            get
            {
                return m_uiObjItemMask;
            }
        }
    }
}
