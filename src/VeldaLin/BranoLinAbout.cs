/*
 * Builds the About dialog's four controls in code and sizes the window around them. The caller
 * shows the form, and because of CenterParent it opens centred over its parent when shown as a
 * dialog.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace VeldaLin
{
    /// <summary>
    /// The About dialog of the system menu: the logo, the product info with the program's
    /// version, the copyright and an OK button, in the texts of the given resource manager.
    /// </summary>
    public class BranoLinAbout : Form
    {
        public BranoLinAbout(ref ResourceManager resourceManager)
        {
            PictureBox pictureBoxLogo = new PictureBox();
            pictureBoxLogo.Name = "pictureBoxLogo";
            pictureBoxLogo.Image = Properties.Resources.sierralogo;
            pictureBoxLogo.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBoxLogo.SetBounds(12, 12, 64, 64);

            Label labelInfo = new Label();
            labelInfo.Name = "labelInfo";
            labelInfo.Text = string.Format(resourceManager.GetString("IDS_ABOUT_INFO"), Assembly.GetExecutingAssembly().GetName().Version);
            labelInfo.SetBounds(88, 12, 260, 40);

            Label labelCopyright = new Label();
            labelCopyright.Name = "labelCopyright";
            labelCopyright.Text = resourceManager.GetString("IDS_ABOUT_COPYRIGHT");
            labelCopyright.SetBounds(88, 56, 260, 20);

            Button buttonOK = new Button();
            buttonOK.Name = "buttonOK";
            buttonOK.Text = resourceManager.GetString("IDS_ABOUT_OK");
            // Clicking it closes a modal dialog with DialogResult.OK.
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.SetBounds(273, 90, 75, 23);

            Text = resourceManager.GetString("IDS_ABOUT_TITLE");
            // 360 by 125 leaves a 12-pixel margin to the right of and below the OK button, which
            // ends at 273+75=348 and 90+23=113.
            ClientSize = new Size(360, 125);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AcceptButton = buttonOK;
            // Enter and Esc both press OK, so either key closes the dialog.
            CancelButton = buttonOK;
            Controls.AddRange(new Control[] { pictureBoxLogo, labelInfo, labelCopyright, buttonOK });
        }
    }
}
