using System;
using Microsoft.OfficeCommunicationsServer.Applications.Common.UnitTests;

namespace VeldaLin
{
    /// <summary>
    /// Runs the driver trace into the given folder while the elevated engine runs. Without ETW
    /// (advapi32) every call fails; the failure is logged and the engine goes on without a trace.
    /// </summary>
    internal sealed class CDriverLogger
    {
        private QmiEtwTraceController m_controller;

        public CDriverLogger(string strDriverLogPath)
        {
            try
            {
                m_controller = new QmiEtwTraceController(strDriverLogPath);
                m_controller.StartTrace();
                m_controller.EnableTrace(true);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Writes the buffered events, so the trace files are complete before they are zipped.
        /// </summary>
        public void FlushTrace()
        {
            try
            {
                if (m_controller != null)
                {
                    m_controller.FlushTrace();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        public void Cleanup()
        {
            try
            {
                if (m_controller != null)
                {
                    m_controller.Cleanup();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }
    }
}
