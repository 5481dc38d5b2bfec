using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace VeldaLin
{
    public partial class BranoLin
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
		StatusStrip statusStrip;
		ToolStripStatusLabel toolStripStatusLabel;
		Label labelColItems;
		CheckedListBox checkedListBox;
		Label labelStartTime;
		DateTimePicker dateTimePicker;
		Button buttonCollect;
		Button buttonCancel;
		Button buttonSelectAll;
		Button buttonClearAll;
		Label labelPackagePath;
		TextBox textBoxPackagePath;
		Button buttonBrowse;
		NotifyIcon notifyIcon;
		HelpProvider helpProvider;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BranoLin));
			this.statusStrip = new System.Windows.Forms.StatusStrip();
			this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.labelColItems = new System.Windows.Forms.Label();
			this.checkedListBox = new System.Windows.Forms.CheckedListBox();
			this.labelStartTime = new System.Windows.Forms.Label();
			this.dateTimePicker = new System.Windows.Forms.DateTimePicker();
			this.buttonCollect = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonSelectAll = new System.Windows.Forms.Button();
			this.buttonClearAll = new System.Windows.Forms.Button();
			this.labelPackagePath = new System.Windows.Forms.Label();
			this.textBoxPackagePath = new System.Windows.Forms.TextBox();
			this.buttonBrowse = new System.Windows.Forms.Button();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.helpProvider = new System.Windows.Forms.HelpProvider();
			this.statusStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// statusStrip
			// 
			resources.ApplyResources(this.statusStrip, "statusStrip");
			this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel});
			this.statusStrip.Name = "statusStrip";
			this.statusStrip.SizingGrip = false;
			// 
			// toolStripStatusLabel
			// 
			resources.ApplyResources(this.toolStripStatusLabel, "toolStripStatusLabel");
			this.toolStripStatusLabel.Name = "toolStripStatusLabel";
			// 
			// labelColItems
			// 
			resources.ApplyResources(this.labelColItems, "labelColItems");
			this.labelColItems.Name = "labelColItems";
			// 
			// checkedListBox
			// 
			this.checkedListBox.CheckOnClick = true;
			resources.ApplyResources(this.checkedListBox, "checkedListBox");
			this.checkedListBox.FormattingEnabled = true;
			this.checkedListBox.Name = "checkedListBox";
			this.checkedListBox.DoubleClick += new System.EventHandler(this.checkedListBox_DoubleClick);
			this.checkedListBox.SelectedValueChanged += new System.EventHandler(this.checkedListBox_SelectedValueChanged);
			// 
			// labelStartTime
			// 
			resources.ApplyResources(this.labelStartTime, "labelStartTime");
			this.labelStartTime.Name = "labelStartTime";
			// 
			// dateTimePicker
			// 
			resources.ApplyResources(this.dateTimePicker, "dateTimePicker");
			this.dateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
			this.dateTimePicker.MinDate = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
			this.dateTimePicker.Name = "dateTimePicker";
			this.dateTimePicker.ValueChanged += new System.EventHandler(this.dateTimePicker_ValueChanged);
			// 
			// buttonCollect
			// 
			resources.ApplyResources(this.buttonCollect, "buttonCollect");
			this.buttonCollect.Name = "buttonCollect";
			this.buttonCollect.UseVisualStyleBackColor = true;
			this.buttonCollect.Click += new System.EventHandler(this.buttonCollect_Click);
			// 
			// buttonCancel
			// 
			resources.ApplyResources(this.buttonCancel, "buttonCancel");
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// buttonSelectAll
			// 
			resources.ApplyResources(this.buttonSelectAll, "buttonSelectAll");
			this.buttonSelectAll.Name = "buttonSelectAll";
			this.buttonSelectAll.UseVisualStyleBackColor = true;
			this.buttonSelectAll.Click += new System.EventHandler(this.buttonSelectAll_Click);
			// 
			// buttonClearAll
			// 
			resources.ApplyResources(this.buttonClearAll, "buttonClearAll");
			this.buttonClearAll.Name = "buttonClearAll";
			this.buttonClearAll.UseVisualStyleBackColor = true;
			this.buttonClearAll.Click += new System.EventHandler(this.buttonClearAll_Click);
			// 
			// labelPackagePath
			// 
			resources.ApplyResources(this.labelPackagePath, "labelPackagePath");
			this.labelPackagePath.Name = "labelPackagePath";
			// 
			// textBoxPackagePath
			// 
			resources.ApplyResources(this.textBoxPackagePath, "textBoxPackagePath");
			this.textBoxPackagePath.Name = "textBoxPackagePath";
			this.textBoxPackagePath.TextChanged += new System.EventHandler(this.textBoxPackagePath_TextChanged);
			// 
			// buttonBrowse
			// 
			resources.ApplyResources(this.buttonBrowse, "buttonBrowse");
			this.buttonBrowse.Name = "buttonBrowse";
			this.buttonBrowse.UseVisualStyleBackColor = true;
			this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
			// 
			// notifyIcon
			// 
			this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
			resources.ApplyResources(this.notifyIcon, "notifyIcon");
			this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
			// 
			// BranoLin
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.buttonBrowse);
			this.Controls.Add(this.textBoxPackagePath);
			this.Controls.Add(this.labelPackagePath);
			this.Controls.Add(this.buttonClearAll);
			this.Controls.Add(this.buttonSelectAll);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonCollect);
			this.Controls.Add(this.dateTimePicker);
			this.Controls.Add(this.labelStartTime);
			this.Controls.Add(this.checkedListBox);
			this.Controls.Add(this.labelColItems);
			this.Controls.Add(this.statusStrip);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.helpProvider.SetHelpNavigator(this, ((System.Windows.Forms.HelpNavigator)(resources.GetObject("$this.HelpNavigator"))));
			this.MaximizeBox = false;
			this.Name = "BranoLin";
			this.helpProvider.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
			this.Load += new System.EventHandler(this.BranoLin_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BranoLin_FormClosing);
			this.Resize += new System.EventHandler(this.BranoLin_Resize);
			this.statusStrip.ResumeLayout(false);
			this.statusStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

        }

        #endregion
    }
}
