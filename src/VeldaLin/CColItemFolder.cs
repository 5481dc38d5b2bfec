/*
 * Copies files from one source folder into the shared zip archive, optionally descending into
 * subfolders. The collection mask is returned when at least one file was added. A derived type
 * sets SourceFolder, ArchiveFolder and optionally SourceFilter, SignatureFile and FileSearchOption
 * before calling Collect. The private recursive Collect passes each matching file through
 * ValidateFile, which admits only files written after the collection start time that can be opened
 * for reading. A file locked by another process is archived from a copy in the temp folder.
 * NotifyAddedFile and FolderCompletedCallback are override points, and a shared manual-reset event
 * is polled between files and folders so the caller can stop the walk.
 */
using System;
using System.IO;
using System.Security.Permissions;
using System.Threading;
using System.IO.Compression;

namespace VeldaLin
{
    abstract class CColItemFolder : CCollectionItem
    {
        /// <summary>
        /// Has no default, so a derived type must set it before Collect. A null here makes the
        /// DirectoryInfo constructor throw, which Collect logs before returning 0.
        /// </summary>
        string m_strSrcFolder;
        /// <summary>
        /// Refers to the caller's event; setting it from another thread stops collection at the
        /// next file or subfolder check.
        /// </summary>
        protected ManualResetEvent m_cancelEvent;
        /* file signature for trust or ignore a folder */
        string m_strSignatureFile;
        /// <summary>
        /// Search pattern applied with GetFiles at each directory level of the walk.
        /// </summary>
        string m_strSrcFilter;
        SearchOption m_searchOption;

        public CColItemFolder(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart, uint uiObjItemMask)
            : base(ref zipPackage, ref delProgress, ref timeStart, uiObjItemMask)
        {
            m_cancelEvent = cancelEvent;
            /* default to collect all files in the top level directory */
            SourceFilter = "*.*";
            m_searchOption = SearchOption.TopDirectoryOnly;
            m_strSignatureFile = null;
        }

        /*  Collect is the only and required API for all CColItem types */
        public override uint Collect()
        {
            Console.WriteLine("Collecting for {0}", ArchiveFolder);

            try
            {
                // A result of 0 means nothing was archived anywhere in the tree. Callers can
                // therefore OR several results together and still see whether any source
                // contributed.
                return Collect(new DirectoryInfo(m_strSrcFolder), ArchiveFolder) > 0 ? ObjItemMask : 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            return 0;
        }

        /// <summary>
        /// Does nothing here; collectors that create temp files override it to delete them.
        /// </summary>
        public override void Cleanup()
        {
        }

        /// <summary>
        /// Handles one directory and then its subdirectories. It returns the number of files
        /// archived from this directory and everything below it, or 0 when cancelled at this level.
        /// </summary>
        private uint Collect(DirectoryInfo di, string strArchiveFolder)
        {
            uint uiCurrentCount = 0;
            /* if signature file is specified, and it exists, it must be a valid file */
            if (SignatureFile != null)
            {
                try
                {
                    // SignatureFile is used as a search pattern. If nothing matches, the folder is
                    // collected normally. Every match must pass ValidateFile, so one stale or
                    // unreadable match skips this folder and all its subfolders.
                    foreach (FileInfo finfo in di.GetFiles(SignatureFile))
                    {
                        if (IsCancelled())
                        {
                            return 0;
                        }
                        /* signature file is valid, quit directory otherwise */
                        if (!ValidateFile(finfo))
                        {
                            Console.WriteLine("Signature file {0} is invalid, quit folder {1}", finfo.Name, di.FullName);
                            return 0;
                        }
                    }
                }
                catch (Exception e1)
                {
                    // A failure while checking the signature is only logged, and collection of the
                    // folder continues.
                    Console.WriteLine(e1.Message);
                    Console.WriteLine(e1.StackTrace);
                }
            }

            try
            {
                // Only files of this directory are listed here; subdirectories are handled by the
                // recursion further down.
                foreach (FileInfo finfo in di.GetFiles(m_strSrcFilter))
                {
                    if (IsCancelled())
                    {
                        return 0;
                    }
                    if (ValidateFile(finfo))
                    {
                        try
                        {
                            // Notification happens before the entry is written. The listener, and
                            // the temp-file subclass that records paths, see the file even if
                            // adding it then fails.
                            NotifyAddedFile(finfo.FullName, strArchiveFolder);
                            m_zipPackage.CreateEntryFromFile(finfo.FullName, Path.Combine(strArchiveFolder, finfo.Name), CompressionLevel.Optimal);
                            uiCurrentCount++;
                            // Skips the "Ignore file" message, which is meant only for files that
                            // fail validation.
                            continue;
                        }
                        catch (Exception ex)
                        {
                            /* 0x80070020, file is being used by other process, sharing violation */
                            if (ex.HResult != unchecked((int)0x80070020))
                            {
                                // Any error other than a sharing violation is logged, and the file
                                // is dropped without a retry.
                                Console.WriteLine("{0} - HRESULT 0x{1:X8}", ex.Message, ex.HResult);
                                Console.WriteLine(ex.StackTrace);
                            }
                            else
                            {
                                /* copy and try again */
                                String tempFile = Path.Combine(Path.GetTempPath(), finfo.Name);
                                try
                                {                                    
                                    // Overwrite is true, so a leftover temp file with the same
                                    // name is replaced. The copy is deleted below whether or not
                                    // archiving succeeded.
                                    FileInfo copyFile = finfo.CopyTo(tempFile, true);
                                    m_zipPackage.CreateEntryFromFile(copyFile.FullName, Path.Combine(strArchiveFolder, finfo.Name), CompressionLevel.Optimal);
                                    uiCurrentCount++;
                                }
                                catch (Exception ex2)
                                {
                                    Console.WriteLine("{0} - HRESULT 0x{1:X8}", ex2.Message, ex2.HResult);
                                    Console.WriteLine(ex2.StackTrace);
                                }
                                try                                
                                {
                                    // A failed delete is deliberately ignored so that one stuck
                                    // temp file does not stop the walk.
                                    File.Delete(tempFile);
                                }
                                catch (Exception)
                                {
                                    
                                }
                            }
                            continue;
                        }
                    }
                    // Reached only when ValidateFile rejects the file; the success and locked-file
                    // branches both continue past this line.
                    Console.WriteLine("Ignore file {0}", finfo.FullName);
                }
            }
            catch (Exception e2)
            {
                // An error while listing files ends the file loop early. The folder callback and
                // the recursion below still run.
                Console.WriteLine(e2.Message);
                Console.WriteLine(e2.StackTrace);
            }
            /* notify folder */
            FolderCompletedCallback(ref di, strArchiveFolder, uiCurrentCount);
            /* enter subdir, when recursive */
            if (FileSearchOption == SearchOption.AllDirectories)
            {
                try
                {
                    // Each subfolder gets a nested archive path. For example, archive folder
                    // "Intel Firmware Update" and subfolder "Logs" give "Intel Firmware
                    // Update\Logs".
                    foreach (DirectoryInfo subdi in di.GetDirectories())
                    {
                        if (IsCancelled())
                        {
                            // A cancel returns 0 for this call, discarding the files already
                            // counted at this level.
                            return 0;
                        }
                        uiCurrentCount += Collect(subdi, Path.Combine(strArchiveFolder, subdi.Name));
                    }
                }
                catch (Exception e1)
                {
                    Console.WriteLine(e1.Message);
                    Console.WriteLine(e1.StackTrace);
                }
            }
            return uiCurrentCount;
        }

        /// <summary>
        /// The comparison is strict, so a file last written exactly at the start time is skipped.
        /// With a start of 10:00, a file written at 09:59 is ignored and one written at 10:05 is
        /// accepted. Because of &amp;&amp;, the read probe is only tried on newer files.
        /// </summary>
        protected virtual bool ValidateFile(FileInfo fi)
        {
            return fi.LastWriteTime > ColStartTime && HasReadAccess(fi.FullName);
        }


        protected virtual void NotifyAddedFile(string strFileAdded, string strDestFolder)
        {
            if (m_delProgress != null)
            {
                // BeginInvoke queues the callback asynchronously, so collection does not wait for
                // the progress listener.
                m_delProgress.BeginInvoke(strFileAdded, strDestFolder, null, null);
            }
        }

        protected virtual void FolderCompletedCallback(ref DirectoryInfo di, string ArchiveFolder, uint count)
        {
            Console.WriteLine("{0} items collected from {1}", count, di.FullName);
        }

        protected bool IsCancelled()
        {
            // WaitOne(0) tests the event without blocking, and a null event means the walk can
            // never be cancelled.
            return m_cancelEvent != null && m_cancelEvent.WaitOne(0);
        }

        protected string SourceFolder
        {
            set
            {
                m_strSrcFolder = value;
            }
            get
            {
                return m_strSrcFolder;
            }
        }

        protected string SourceFilter
        {
            set
            {
                m_strSrcFilter = value;
            }

            get
            {
                return m_strSrcFilter;
            }
        }

        protected string SourceFilterPath
        {
            get
            {
                // Full path of the single file a temp-file collector writes, for example the temp
                // folder plus "MbnInfo.txt".
                return Path.Combine(SourceFolder, SourceFilter);
            }
        }

        protected SearchOption FileSearchOption
        {
            set
            {
                m_searchOption = value;
            }
            get
            {
                return m_searchOption;
            }
        }

        protected string SignatureFile
        {
            set
            {
                m_strSignatureFile = value;
            }

            get
            {
                return m_strSignatureFile;
            }
        }

        /// <summary>
        /// Opens and immediately closes the file with read, write and delete sharing allowed. A
        /// file held open by a process that permits such sharing still passes, and any failure is
        /// logged and counted as no access.
        /// </summary>
        private bool HasReadAccess(string filePath)
        {
            
            try
            {
                FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                fs.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return false;
            }
            return true;
        }
    }
}
