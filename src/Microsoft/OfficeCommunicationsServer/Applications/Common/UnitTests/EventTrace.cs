using System;

namespace Microsoft.OfficeCommunicationsServer.Applications.Common.UnitTests
{
    /// <summary>
    /// Flags of an event trace header.
    /// </summary>
    [Flags]
    internal enum EventTraceFlags : ushort
    {
        /// <summary>
        /// Values are single bits in a ushort marked Flags, so they can be combined with bitwise
        /// or.
        /// </summary>
        ProcessorTimeValid = 1,
        NoTimes = 2
    }

    /// <summary>
    /// Type of an event trace record.
    /// </summary>
    internal enum EventTraceType : byte
    {
        /// <summary>
        /// Stored as a byte; these numeric values must stay as they are.
        /// </summary>
        Info = 0,
        Start = 1,
        End = 2,
        CollectionStart = 3,
        CollectionEnd = 4,
        Extension = 5,
        Reply = 6,
        Dequeue = 7,
        Checkpoint = 8
    }
}
