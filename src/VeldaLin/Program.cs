/*
 * Starts the collector's window from the command line. CreateForm reads the switches and an
 * optional package path, and Main runs the form only if that succeeded. Switches are matched
 * without regard to case. The first bad argument shows its message and stops the parse.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace VeldaLin
{
    static class Program
    {
        /// <summary>
        /// BranoLin.exe [/hide] [/embedded] [/maxOnly] [/filter:&lt;hex&gt;] [/start:&lt;date&gt;] [&lt;package path&gt;]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            BranoLin form = CreateForm(args);
            if (form != null)
            {
                Application.Run(form);
            }
        }

        /// <summary>
        /// Turns the command line into the form's arguments. A bad argument shows its message and
        /// gives null.
        /// </summary>
        internal static BranoLin CreateForm(string[] args)
        {
            string strFile = "";
            // Without /filter the form gets UInt32.MaxValue, and without /start it gets
            // DateTimePicker.MinimumDateTime.
            uint nFilter = UInt32.MaxValue;
            DateTime dtFilter = DateTimePicker.MinimumDateTime;
            bool bSilent = false, bEmbedded = false, bSetMaxLoggingOnly = false;
            foreach (string strArg in args)
            {
                string strSwitch = strArg.ToLower();
                string strMsgID = null;
                if (strSwitch == "/hide")
                {
                    bSilent = true;
                }
                else if (strSwitch == "/embedded")
                {
                    bEmbedded = true;
                }
                else if (strSwitch == "/maxonly")
                {
                    bSetMaxLoggingOnly = true;
                }
                else if (strSwitch.StartsWith("/filter:"))
                {
                    // The text after the 8 characters of "/filter:" is read as plain hex with no
                    // 0x prefix, so /filter:4000 gives 0x4000.
                    if (!UInt32.TryParse(strArg.Substring(8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nFilter))
                    {
                        strMsgID = "IDS_INVALID_FILTER";
                    }
                }
                else if (strSwitch.StartsWith("/start:"))
                {
                    // Unlike the filter, the date is parsed with the current culture.
                    if (!DateTime.TryParse(strArg.Substring(7), out dtFilter))
                    {
                        strMsgID = "IDS_INVALID_DATETIME";
                    }
                }
                // A switch is one word after a slash; a path may start with a slash too.
                else if (strFile.Length > 0 || (strArg.StartsWith("/") && strArg.IndexOfAny(new char[] { '/', '\\' }, 1) < 0))
                {
                    // This branch takes a second path or an unknown switch. For example, "/foo"
                    // has no further slash and is refused here, while "/home/x.zip" goes on to the
                    // path checks.
                    strMsgID = "IDS_INVALID_CMDLINE";
                }
                else if (strArg.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.GetFileName(strArg).Length == 0)
                {
                    // A path that ends in a separator has an empty file name, so it is refused
                    // here.
                    strMsgID = "IDS_INVALID_FILEPATH";
                }
                else
                {
                    strFile = strArg;
                }
                if (strMsgID != null)
                {
                    BranoLin.ShowMessage(strMsgID, true);
                    return null;
                }
            }
            return new BranoLin(ref strFile, nFilter, ref dtFilter, bSilent, bEmbedded, bSetMaxLoggingOnly, true);
        }
    }
}
