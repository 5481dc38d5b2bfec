using System;

namespace VeldaLin
{
    /// <summary>
    /// Result bits of the collection items that name their mask here. Each is the object bit of
    /// CVeldaLinDefines that asks for the item.
    /// </summary>
    class CPackageConstants
    {
        public enum CDO_COLLECTION_ITEM_MASK : uint
        {
            CDO_COLLECTION_ITEM_MASK_INTEL_LOGS = CVeldaLinDefines.cSWObjApp,       // collected with the Watcher logs
            CDO_COLLECTION_ITEM_MASK_MBN_INFO = CVeldaLinDefines.cSWObjMbnInfo,
            CDO_COLLECTION_ITEM_MASK_DOTNET_INFO = 0x20000000                     // always collected, a bit no object uses
        }
    }
}
