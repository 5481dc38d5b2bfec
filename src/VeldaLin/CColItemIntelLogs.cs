/*
 * Gathers modem-related files from four locations by reusing the folder collector four times in a
 * row. Each pass retargets ArchiveFolder, SourceFolder and, when given, SourceFilter. Every pass
 * searches recursively. The four results are OR-ed, so the mask comes back if any location
 * contributed a file. When a folder yields the firmware database XML, a text list of that folder's
 * .fls files is also archived.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.IO.Compression;

namespace VeldaLin
{
    sealed class CColItemIntelLogs : CColItemFolder
    {
        public CColItemIntelLogs(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, (uint)CPackageConstants.CDO_COLLECTION_ITEM_MASK.CDO_COLLECTION_ITEM_MASK_INTEL_LOGS)
        {
            FileSearchOption = SearchOption.AllDirectories;
        }

        public override uint Collect()
        {
            // The non-short-circuit | makes all four passes run whatever earlier ones return. The
            // order matters because the filter carries over: the first pass keeps the
            // constructor's "*.*", while later passes overwrite it and it is never reset.
            return Collect("Intel Firmware Update", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Intel, null) |
                   Collect("Intel Firmware Database", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Intel, FLSInfo) |
                   Collect("Intel Lookup Table", Environment.GetEnvironmentVariable(ProgramFilesx86), "Modem Vendor", "MCC-MNC_LookupTable.xml") |
                   Collect("Intel Event Log", Environment.GetFolderPath(Environment.SpecialFolder.System), @"Winevt\Logs", "ModemAuthenticatorLog.evtx");
        }

        /// <summary>
        /// This changes the inherited collector's settings as a side effect before delegating to
        /// the base Collect.
        /// </summary>
        private uint Collect(string strArchiveFolder, string strSrcRoot, string strSrcSub, string strFilter)
        {
            ArchiveFolder = strArchiveFolder;
            SourceFolder = Path.Combine(strSrcRoot, strSrcSub);

            // A null filter keeps whatever filter the previous pass left in place.
            if (strFilter != null)
            {
                SourceFilter = strFilter;
            }

            return base.Collect();
        }

        protected override void FolderCompletedCallback(ref DirectoryInfo di, string ArchiveFolder, uint count)
        {
            base.FolderCompletedCallback(ref di, ArchiveFolder, count);
            // SourceFilter equals FLSInfo only during the second pass. A count above zero means
            // FLSInformation.xml was archived from this particular folder, which can be any folder
            // reached by the recursion.
            if (count > 0 && SourceFilter == FLSInfo)
            {
                try
                {
                    // The list is written to a fixed temp file name, so each qualifying folder
                    // overwrites the previous list before archiving it.
                    string strFLSListPath = Path.Combine(Path.GetTempPath(), FLSListFile);
                    StreamWriter sw = new StreamWriter(strFLSListPath);
                    /* write intel firmware image files name list */
                    sw.WriteLine("Intel firmware image files in \"{0}\"", di.FullName);
                    sw.WriteLine();
                    // Lists .fls files of this one folder only, not of its subfolders.
                    foreach (FileInfo fname in di.GetFiles("*.fls"))
                    {
                        sw.WriteLine(fname.Name);
                    }
                    sw.Flush();
                    sw.Close();
                    sw = null;
                    // The parameter ArchiveFolder hides the property and carries this folder's
                    // nested archive path, so the list lands beside the XML it describes.
                    m_zipPackage.CreateEntryFromFile(strFLSListPath, Path.Combine(ArchiveFolder, FLSListFile));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                }
            }
        }

        /* retrieve the program dir for 64-bit OS */
        private string ProgramFilesx86
        {
            get
            {
                // Returns an environment variable name rather than a path. The path itself is
                // looked up in Collect, using the x86 program folder variable only on a 64-bit OS.
                if (!Environment.Is64BitOperatingSystem)
                {
                    return "ProgramFiles";
                }
                return "ProgramFiles(x86)";
            }
        }

        private string Intel
        {
            get
            {
                return "Intel";
            }
        }

        private string FLSInfo
        {
            get
            {
                return "FLSInformation.xml";
            }
        }

        private string FLSListFile
        {
            get
            {
                return "FLS list.txt";
            }
        }
        
    }
}
