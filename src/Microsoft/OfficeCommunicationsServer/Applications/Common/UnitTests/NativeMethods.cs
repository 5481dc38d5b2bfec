/*
 * Declares the advapi32 calls and structures needed to run an event trace session from managed
 * code. A caller fills one EVENT_TRACE_PROPERTIES buffer and passes it to StartTrace, which
 * returns a session handle. That handle then goes to EnableTrace, which attaches a provider by its
 * GUID, and to FlushTrace and StopTrace, each of which also takes the same properties buffer. The
 * layouts are sequential, so fields marshal in declaration order as the native structures expect.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.OfficeCommunicationsServer.Applications.Common.UnitTests
{
    /// <summary>
    /// Event tracing declarations of advapi32 that EtwTraceController uses, with the Windows SDK's
    /// values.
    /// </summary>
    internal static class NativeMethods
    {
        [Flags]
        internal enum WNodeFlags : uint
        {
            /// <summary>
            /// The properties header must carry this flag, or StartTrace rejects the buffer.
            /// </summary>
            TracedGuid = 0x00020000     // WNODE_FLAG_TRACED_GUID
        }

        [Flags]
        internal enum EventTraceFileMode : uint
        {
            /// <summary>
            /// The log file wraps when it reaches MaximumFileSize, so new events overwrite the
            /// oldest ones.
            /// </summary>
            Circular = 0x00000002       // EVENT_TRACE_FILE_MODE_CIRCULAR
        }

        /// <summary>
        /// A GUID as its 16 bytes, in the order Guid.ToByteArray gives them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct InternalGuid
        {
            private Guid m_guid;

            internal InternalGuid(byte[] arrBytes)
            {
                m_guid = new Guid(arrBytes);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WNODE_HEADER
        {
            /// <summary>
            /// Holds the size of the whole properties buffer, trailing name areas included, not
            /// just this header of 4+4+8+8+16+4+4 = 48 bytes.
            /// </summary>
            internal uint BufferSize;
            internal uint ProviderId;
            /// <summary>
            /// On return from StartTrace this field also holds the session handle.
            /// </summary>
            internal ulong HistoricalContext;
            internal long TimeStamp;
            internal InternalGuid Guid;
            internal uint ClientContext;
            internal WNodeFlags Flags;
        }

        /// <summary>
        /// The Win32 struct (120 bytes) followed by the log file name at offset 120 and the
        /// session name at offset 2168, 1024 characters each: 4216 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct EVENT_TRACE_PROPERTIES
        {
            internal WNODE_HEADER WNode;
            internal uint BufferSize;
            internal uint MinimumBuffers;
            internal uint MaximumBuffers;
            internal uint MaximumFileSize;
            internal EventTraceFileMode LogFileMode;
            internal uint FlushTimer;
            internal uint EnableFlags;
            internal int AgeLimit;
            internal uint NumberOfBuffers;
            internal uint FreeBuffers;
            internal uint EventsLost;
            internal uint BuffersWritten;
            internal uint LogBuffersLost;
            internal uint RealTimeBuffersLost;
            internal IntPtr LoggerThreadId;
            /// <summary>
            /// Byte offset from the start of the struct to LogFileName; ETW reads the file name
            /// from there, so it must match that field's position.
            /// </summary>
            internal uint LogFileNameOffset;
            /// <summary>
            /// 2168 is 120 plus 1024 UTF-16 characters of 2 bytes each, and another 2048 bytes
            /// bring the buffer to its end at 4216.
            /// </summary>
            internal uint LoggerNameOffset;
            /// <summary>
            /// Marshalled as an inline array of 1024 characters; a longer string is cut to 1023
            /// characters plus the terminating null.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            internal string LogFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            internal string LoggerName;
        }

        /// <summary>
        /// Returns the Win32 error code itself, 0 on success, and writes the new session's handle
        /// to sessionHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "StartTraceW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint StartTrace(out ulong sessionHandle, string sessionName, ref EVENT_TRACE_PROPERTIES properties);

        [DllImport("advapi32.dll", EntryPoint = "StopTraceW", CharSet = CharSet.Unicode)]
        internal static extern uint StopTrace(ulong sessionHandle, string sessionName, ref EVENT_TRACE_PROPERTIES properties);

        /// <summary>
        /// enable is 1 to attach the provider to the session and 0 to detach it; the GUID is passed
        /// as a pointer to its 16 bytes.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "EnableTrace")]
        internal static extern uint EnableTrace(uint enable, uint enableFlag, uint enableLevel, ref InternalGuid controlGuid, ulong sessionHandle);

        [DllImport("advapi32.dll", EntryPoint = "FlushTraceW", CharSet = CharSet.Unicode)]
        internal static extern uint FlushTrace(ulong sessionHandle, string sessionName, ref EVENT_TRACE_PROPERTIES properties);

        /// <summary>
        /// A session handle is valid unless it is 0 or INVALID_HANDLE_VALUE.
        /// </summary>
        internal static bool IsValidHandle(ulong handle)
        {
            return handle != 0 && handle != ulong.MaxValue;
        }
    }
}
