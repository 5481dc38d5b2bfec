/*
 * Dumps the local machine registry subtree holding .NET Framework setup data into a temp text
 * file, which the inherited registry collector then archives under its own folder.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using Microsoft.Win32;
using System.IO.Compression;

namespace VeldaLin
{
    sealed class CColItemDotNetInfo : CColItemRegKey
    {
        public CColItemDotNetInfo(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, (uint)CPackageConstants.CDO_COLLECTION_ITEM_MASK.CDO_COLLECTION_ITEM_MASK_DOTNET_INFO)
        {
            ArchiveFolder = "Dot NET Info";
            RegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup";
            // The RegFileName setter appends ".reg.txt", so the temp file becomes "Dot NET
            // Info.reg.txt".
            RegFileName = @"Dot NET Info";
        }
    }
}
