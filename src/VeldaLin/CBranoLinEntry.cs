/*
 * Holds a single BranoLin form in a static field and offers static calls to run, raise and close
 * it. LaunchBranoLin creates the form on first use and blocks in the message loop. ShowBranoLin
 * acts only while the form exists. ShutdownBranoLin closes the form, clears the field and exits
 * the application.
 */
using System;
using System.Windows.Forms;

namespace VeldaLin
{
    public class CBranoLinEntry
    {
        private static BranoLin m_BranoLin = null;

        public static void LaunchBranoLin()
        {
            // These settings must come before the application creates its first window, so
            // launching again after a window exists can throw.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(BranoLinInstance);
        }

        public static void ShutdownBranoLin()
        {
            if (m_BranoLin != null)
            {
                m_BranoLin.Close();
                // Clearing the field lets a later launch build a new form.
                m_BranoLin = null;
            }
            try
            {
                // Any exception from Exit is swallowed, so shutdown never throws here.
                System.Windows.Forms.Application.Exit();
            }
            catch (Exception)
            {
            }
        }

        public static void ShowBranoLin()
        {
            if (m_BranoLin != null)
            {
                m_BranoLin.SetFront();
            }
        }

        private static BranoLin BranoLinInstance
        {
            get
            {
                // Built once, lazily, with no package path, filter or start date given.
                if (m_BranoLin == null)
                {
                    string strFile = "";
                    uint nFilter = uint.MaxValue;
                    DateTime dtFilter = DateTimePicker.MinimumDateTime;
                    m_BranoLin = new BranoLin(ref strFile, nFilter, ref dtFilter, false, false, false, false);
                }
                return m_BranoLin;
            }
        }
    }
}
