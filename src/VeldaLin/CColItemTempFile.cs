/*
 * Base for collectors that first write a file into the temp folder and then archive it.
 * SourceFolder is pointed at the temp path so the inherited folder walk finds the file by
 * SourceFilter. Each path reported as added is recorded and deleted in Cleanup, unless
 * RemoveTempFile was cleared beforehand.
 */
using System;
using System.IO;
using System.Collections;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using System.IO.Compression;

namespace VeldaLin
{
    abstract class CColItemTempFile : CColItemFolder
    {
        bool m_bRemoveTempFile;
        /* keep track of temp files created for cleanup */
        ArrayList m_arrAddedFileList;

        public CColItemTempFile(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart, uint uiObjItemMask)
            : base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, uiObjItemMask)
        {
            /* base class searches for temp file */
            SourceFolder = Path.GetTempPath();
            // Deletion is on by default; a subclass turns it off through RemoveTempFile before
            // collecting.
            m_bRemoveTempFile = true;
            m_arrAddedFileList = new ArrayList();
        }

        protected bool RemoveTempFile
        {
            set
            {
                m_bRemoveTempFile = value;
            }
        }

        protected override void NotifyAddedFile(string strFileAdded, string strDestFolder)
        {
            base.NotifyAddedFile(strFileAdded, strDestFolder);
            // Paths are recorded before the zip entry is created, so a file whose archiving failed
            // is still deleted at cleanup.
            if (m_bRemoveTempFile)
            {
                m_arrAddedFileList.Add(strFileAdded);
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();
            try
            {
                foreach (string delFile in m_arrAddedFileList)
                {
                    try
                    {
                        Console.WriteLine("Deleting file {0}", delFile);
                        File.Delete(delFile);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }
                }

                // Clearing the list keeps a second Cleanup call from deleting the same paths
                // again.
                m_arrAddedFileList.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

    }
}
