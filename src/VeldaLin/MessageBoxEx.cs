/*
 * Passes its arguments unchanged to MessageBox.Show, with or without an owner window.
 */
using System;
using System.Windows.Forms;

namespace VeldaLin
{
    /// <summary>
    /// Shows a standard message box and returns its result.
    /// </summary>
    public class MessageBoxEx
    {
        /// <summary>
        /// The box is modal to owner.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string strText, string strCaption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(owner, strText, strCaption, buttons, icon, defaultButton);
        }

        /// <summary>
        /// Without an owner, Windows Forms uses the active window as the owner.
        /// </summary>
        public static DialogResult Show(string strText, string strCaption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(strText, strCaption, buttons, icon, defaultButton);
        }
    }
}
