/*
 * Drives one Windows ETW session for tests. The constructor stops any session already running
 * under the same name. StartTrace then opens a new circular .etl log and keeps its handle;
 * EnableTrace turns the provider on or off through that handle, and FlushTrace, StopTrace and
 * Cleanup flush or end the session. Every native call takes its property block from
 * CommonEvenTraceProperties, and each treats a cancelled result like success. The derived
 * controller also sets a driver debug value in the registry when it is built and removes it in
 * Cleanup.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft;
using Microsoft.Win32;


namespace Microsoft.OfficeCommunicationsServer.Applications.Common.UnitTests
{
    /// <summary>
    /// This class is the base class for setting up a ETW trace session. Inherit from this
    /// class to make custom traces.
    /// </summary>
    internal class EtwTraceController
    {
        /// <summary>
        /// Win32 result codes that do not count as failures. ErrorCancelled is accepted by every
        /// native wrapper here; ErrorInstanceNotFound is accepted only when stopping.
        /// </summary>
        private const uint ErrorSuccess = 0;
        private const uint ErrorCancelled = 1223;
        private const uint ErrorInstanceNotFound = 4201;

        /// <summary>
        /// Session handle filled by StartTrace. Zero means none is held, which makes EnableTrace do
        /// nothing and makes StopTrace stop by name instead.
        /// </summary>
        private ulong _handle;
        private string _sessionName;
        private Guid _guid;
        private string _path;
        private bool _bInitiallyStarted = false;

        /// <summary>
        /// Constructor that stops a trace session of the same name if one is already running.
        /// </summary>
        /// <param name="sessionName">Name of the trace session.</param>
        /// <param name="guid">Guid to associate with the given session.</param>
        /// <param name="path">Path and file name to use in logging.</param>
        internal EtwTraceController(string sessionName, string guid, string path)
        {
            _sessionName = sessionName;
            _guid = new Guid(guid);
            // Base log name without an extension: for path logs and session Trace this is
            // logs\Trace, and StartTrace adds a timestamp and .etl to it.
            _path = Path.Combine(path, _sessionName);

            // Stop the trace session if it is already started.
            try
            {
                // Stopping by name with a zero handle clears a leftover session so StartTrace can
                // reuse the name; a session that is not running gives ErrorInstanceNotFound
                // instead of an exception.
                _bInitiallyStarted = ((StopTrace(0, _sessionName)) != ErrorInstanceNotFound);
            }
            finally
            {
                _bInitiallyStarted = false;
            }
        }

        /// <summary>
        /// Starts the trace session.
        /// </summary>
        internal void StartTrace()
        {
            Console.WriteLine("Starting trace: {0} {1}", _sessionName, _guid.ToString());
            NativeMethods.EVENT_TRACE_PROPERTIES props = CommonEvenTraceProperties();
            props.WNode.Flags = NativeMethods.WNodeFlags.TracedGuid;
            props.WNode.ClientContext = 1;
            // Circular mode writes into a file capped by MaximumFileSize, which ETW counts in
            // megabytes, and overwrites old events instead of growing the file.
            props.LogFileMode = NativeMethods.EventTraceFileMode.Circular;
            props.MaximumFileSize = 10;

            // The yyyyMMdd_HHmmss suffix gives each start its own file, unless two starts happen
            // in the same second.
            props.LogFileName = _path + DateTime.Now.ToString("_yyyyMMdd_HHmmss") + ".etl";

            uint returnValue = NativeMethods.StartTrace(
                out _handle,
                _sessionName,
                ref props);

            // The last error is read straight after the native call so that nothing overwrites it.
            // It is used only when the handle is invalid, and then it throws even if the returned
            // code was success.
            int err = Marshal.GetLastWin32Error();

            if (!NativeMethods.IsValidHandle(_handle))
            {
                throw new Win32Exception(err);
            }

            if ((returnValue == ErrorSuccess) || (returnValue == ErrorCancelled))
            {
                Console.WriteLine("Trace started: {0} {1}", _sessionName, _guid.ToString());
            }
            else
            {
                throw new Win32Exception((int)returnValue);
            }
        }

        /// <summary>
        /// Stops an existing trace session.
        /// </summary>
        internal void StopTrace()
        {
            Console.WriteLine("Stopping trace: {0} {1}", _sessionName, _guid.ToString());

            // Stops by the held handle and then forgets it; otherwise stops by session name, which
            // ends any session registered under that name.
            if ((_handle != 0) && NativeMethods.IsValidHandle(_handle))
            {
                StopTrace(_handle, null);
                _handle = 0;
            }
            else
            {
                StopTrace(0, _sessionName);
            }

            Console.WriteLine("Trace stopped: {0} {1}", _sessionName, _guid.ToString());
        }

        internal static void StopTrace(string sessionName)
        {
            StopTrace(0, sessionName);
        }

        /// <summary>
        /// Enables or disables the provider for the current trace session.
        /// </summary>
        /// <param name="enable">Bool to determine if the providers should be enabled.</param>
        internal void EnableTrace(bool enable)
        {
            // Without a valid handle from StartTrace this returns without raising an error, so
            // callers must start the session first.
            if ((_handle == 0) || (!NativeMethods.IsValidHandle(_handle)))
            {
                return;
            }
            
            NativeMethods.InternalGuid guid = new NativeMethods.InternalGuid(_guid.ToByteArray());
            // Enabling passes Int32.MaxValue as the flags and byte.MaxValue as the level, so all
            // flag bits and the highest level are on; disabling passes zeros.
            uint returnValue = enable
                ? NativeMethods.EnableTrace(1, Int32.MaxValue, byte.MaxValue, ref guid, _handle)
                : NativeMethods.EnableTrace(0, 0, 0, ref guid, _handle);

            if ((returnValue == ErrorSuccess) || (returnValue == ErrorCancelled))
            {
                return;
            }

            throw new Win32Exception((int)returnValue);
        }

        /// <summary>
        /// Flushes the current trace session.
        /// </summary>
        internal void FlushTrace()
        {
            // Unlike EnableTrace, this does not check the handle, so before StartTrace it passes a
            // zero handle together with the session name.
            NativeMethods.EVENT_TRACE_PROPERTIES props = CommonEvenTraceProperties();
            props.WNode.Guid = new NativeMethods.InternalGuid(_guid.ToByteArray());

            uint returnValue = NativeMethods.FlushTrace(
                _handle,
                _sessionName,
                ref props);

            if ((returnValue == ErrorSuccess) || (returnValue == ErrorCancelled))
            {
                return;
            }

            throw new Win32Exception((int)returnValue);
        }

        public virtual void Cleanup()
        {
            // Tears down only a session this instance holds a handle for; every exception is
            // discarded, so this method never throws.
            if (!_bInitiallyStarted && (_handle != 0))
            {
                try
                {
                    // The provider is disabled while the handle is still set, because StopTrace
                    // clears the handle and EnableTrace would then do nothing.
                    EnableTrace(false);
                    this.StopTrace();
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Shared stop: a zero handle with a name stops by name, and a handle with a null name
        /// stops by handle. It returns the code so the constructor can tell ErrorInstanceNotFound
        /// apart; other codes throw.
        /// </summary>
        private static uint StopTrace(ulong handle, string sessionName)
        {
            NativeMethods.EVENT_TRACE_PROPERTIES props = CommonEvenTraceProperties();

            uint returnValue = NativeMethods.StopTrace(
                handle,
                sessionName,
                ref props);

            if ((returnValue == ErrorSuccess) ||
                (returnValue == ErrorCancelled) ||
                (returnValue == ErrorInstanceNotFound))
            {
                return returnValue;
            }
            
            throw new Win32Exception((int)returnValue);
        }

        private static NativeMethods.EVENT_TRACE_PROPERTIES CommonEvenTraceProperties()
        {
            // Every native call starts from a fresh block with the same buffer size and name
            // offsets, so these values must change together with the EVENT_TRACE_PROPERTIES
            // layout.
            NativeMethods.EVENT_TRACE_PROPERTIES props = new NativeMethods.EVENT_TRACE_PROPERTIES();
            props.WNode.BufferSize = 4216;
            props.LogFileNameOffset = 120;
            props.LoggerNameOffset = 2168;

            return props;
        }
    }

    /// <summary>
    /// This derived class implements the ETW trace provider for 3G.
    /// </summary>
    internal sealed class QmiEtwTraceController : EtwTraceController
    {
        /// <summary>
        /// This constructor will enable debug mask automatically when the instance is created.
        /// </summary>
        /// <param name="path">File and path name for log file.</param>
        public QmiEtwTraceController(string path)
            : base("Mobile Broadband Drivers", "5B33AC9D-1732-46D8-8861-317E1421B29E", path)
        {
            // Update registry to enable Qualcomm debug mask.
            EnableQmiDriverDebugMask(GuidFilter, true);
            EnableQmiDriverDebugMask(GuidNetwork, true);
            EnableQmiDriverDebugMask(GuidSerialPort, true);
            EnableQmiDriverDebugMask(GuidModem, true);
            
        }

        /// <summary>
        /// The session is stopped first; then the debug value is removed from the same four device
        /// class keys the constructor set it in.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            EnableQmiDriverDebugMask(GuidFilter, false);
            EnableQmiDriverDebugMask(GuidNetwork, false);
            EnableQmiDriverDebugMask(GuidSerialPort, false);
            EnableQmiDriverDebugMask(GuidModem, false);
        }

        /// <summary>
        /// Visits each driver instance under the given class key and changes only those whose
        /// ProviderName starts with the prefix below. Enabling writes the integer 1, stored as a
        /// DWORD; disabling deletes the value and passes false, so a missing value is not an error.
        /// A failure on one subkey is printed and the loop moves on. A missing class key makes
        /// OpenSubKey return null, and the outer catch prints that exception, so no error reaches
        /// the caller.
        /// </summary>
        private static void EnableQmiDriverDebugMask(string guid, bool enable)
        {
            try
            {
                string driverMaskVariable = "QCDriverDebugMask";
                // The class key is opened read-only; only its subkeys are opened for writing,
                // which needs write access to HKEY_LOCAL_MACHINE.
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{" + guid + "}"))
                {
                    string[] subKeyNames = registryKey.GetSubKeyNames();
                    foreach (string subKeyName in subKeyNames)
                    {
                        try
                        {
                            using (RegistryKey subKey = registryKey.OpenSubKey(subKeyName, true))
                            {
                                if (subKey.GetValue("ProviderName").ToString().StartsWith("Sierra Wireless"))
                                {
                                    if (enable)
                                    {
                                        subKey.SetValue(driverMaskVariable, 1);
                                    }
                                    else
                                    {
                                        subKey.DeleteValue(driverMaskVariable, false);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                            Console.WriteLine(e.StackTrace);
                        }
                    }
                    registryKey.Flush();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Class GUID strings without braces; EnableQmiDriverDebugMask adds the braces to build the
        /// key name.
        /// </summary>
        private static string GuidFilter
        {
            get { return "36FC9E60-C465-11CF-8056-444553540000"; }
        }
        private static string GuidNetwork
        {
            get { return "4D36E972-E325-11CE-BFC1-08002BE10318"; }
        }
        private static string GuidSerialPort
        {
            get { return "4D36E978-E325-11CE-BFC1-08002BE10318"; }
        }
        private static string GuidModem
        {
            get { return "4D36E96D-E325-11CE-BFC1-08002BE10318"; }
        }
    }
}
