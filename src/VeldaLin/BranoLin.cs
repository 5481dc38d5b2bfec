using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VeldaLin
{
	public partial class BranoLin :	Form,
										ICallback
	{
		#region Private const unmanaged member

		private const int m_AboutID = 0x0100;
		private const int m_RunAsID = 0x0101;
		private const int m_HelpID = 0x0103;
		private const int m_ClearLogID = 0x0104;

		#endregion

		#region Private variables

		private ResourceManager m_ResourceManager = new ResourceManager("VeldaLin.Resources.BranoLinLang", Assembly.GetExecutingAssembly());


		private string m_initFilePath;					// Initial package path to collect
		private uint m_initFilter;						// Initial object filter to collect
		private DateTime m_initDT;						// Initial start date to collect
		private bool m_bSilent;							// Whether collect log without UI
		private bool m_bEmbedded;						// Whether embed UI to parent window, T for colproc, F for standalone
		private bool m_bSetMaxLoggingOnly;				// true for /maxOnly and embedded, false otherwise
		private bool m_bCsLoader;						// Whether run from the CS loader
		/// <summary>
		/// The name is stored lower-cased, to match the lower-cased comparison in Collect.
		/// </summary>
		private string m_strBrowsedFile;				// Store the path of file used in saving dialog box, to suppress Overwrite confirmation while browsed one is applied
		private ToolTip m_toolTip;						// Tooltip for invalid input, created on first use

		#endregion

		#region Constructors

		/// <summary>
		/// 	Constructor method of class BranoLin
		/// </summary>
		public BranoLin(ref string strFile, uint nFilter, ref DateTime dtFilter, bool bSilent, bool bEmbedded, bool bSetMaxLoggingOnly, bool bCsLoader)
		{
			InitializeComponent();
			helpProvider.HelpNamespace = HelpFileFullPath;
			RightToLeft = dateTimePicker.RightToLeft = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
			dateTimePicker.RightToLeftLayout = RightToLeftLayout = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;
			Text = GetString("IDS_APP_TITLE");
			labelPackagePath.Text = GetString("IDS_PACKAGE_NAME");
			buttonBrowse.Text = GetString("IDS_BROWSE");
			labelColItems.Text = GetString("IDS_COLLECTION_ITEMS");
			labelStartTime.Text = GetString("IDS_START_TIME");
			buttonSelectAll.Text = GetString("IDS_SELECT_ALL");
			buttonClearAll.Text = GetString("IDS_CLEAR_ALL");
			buttonCollect.Text = GetString("IDS_COLLECT");
			buttonCancel.Text = GetString("IDS_CANCEL");
			notifyIcon.Text = Text;
			notifyIcon.BalloonTipTitle = Text;
			notifyIcon.BalloonTipText = GetString("IDS_BALLOON_TEXT");

			// The label width varies by language. The text box is moved to start after the label,
			// keeping the same gap it has to the Browse button.
			int nGap = buttonBrowse.Left - textBoxPackagePath.Right;
			textBoxPackagePath.Left = labelPackagePath.Right + nGap;
			textBoxPackagePath.Width = buttonBrowse.Left - nGap - textBoxPackagePath.Left;

			checkedListBox.Items.AddRange(new object[] {
															GetString("IDS_CATEGORY_APP"),
															GetString("IDS_CATEGORY_DRV"),
															GetString("IDS_CATEGORY_SYS"),
														});

			m_initFilePath = strFile;
			m_initFilter = nFilter;
			m_initDT = dtFilter;
			m_bSilent = bSilent;
			m_bEmbedded = bEmbedded;
			m_bSetMaxLoggingOnly = bSetMaxLoggingOnly;
			m_bCsLoader = bCsLoader;
		}

		/// <summary>
		/// 	Window restore and move to front if it is already running
		/// </summary>
		public void SetFront()
		{
			// Restore the minimized window
			WindowState = FormWindowState.Normal;
			// Show the window
			Show();
			// Move the window to the front
			Activate();
		}

		/// <summary>
		/// 	Progress prompt with package name
		/// </summary>
		/// <param name="strSrc"></param>
		/// <param name="strDest"></param>
		public void OnProgress(string strSrc, string strDest)
		{
			Console.WriteLine("OnProgress - from {0} to {1})", strSrc, strDest);
			SetProgress(strSrc + " --> " + strDest);
		}

		/// <summary>
		/// 	Finish prompt with status and completion percent
		/// </summary>
		/// <param name="strPackagePath"></param>
		/// <param name="uiCollected"></param>
		public void OnCompletion(string strPackagePath, uint uiCollected)
		{
			SetCompletion(strPackagePath, uiCollected);
		}

		#endregion

		#region Control Handlers

		/// <summary>
		/// 	This method is called when user double click exe file. Set front is not required.
		/// </summary>
		void BranoLin_Load(object sender, EventArgs e)
		{
			// Mono raises Load again each time the handle is recreated (ShowInTaskbar does that).
			if (m_iEngine != null)
			{
				return;
			}
			// Restore the last location
			try
			{
				// A missing value gives 200. The position is clamped into the primary screen's
				// working area so the window cannot open off-screen. Any failure falls back to
				// (200, 200).
				int cx = Convert.ToInt32(GetRegValue(AppKey, LocationXValueName, 200));
				int cy = Convert.ToInt32(GetRegValue(AppKey, LocationYValueName, 200));
				if (cx < Screen.PrimaryScreen.WorkingArea.Left)
				{
					cx = Screen.PrimaryScreen.WorkingArea.Left;
				}
				else if (cx + Width > Screen.PrimaryScreen.WorkingArea.Right)
				{
					cx = Screen.PrimaryScreen.WorkingArea.Right - Width - 1;
				}
				if (cy < Screen.PrimaryScreen.WorkingArea.Top)
				{
					cy = Screen.PrimaryScreen.WorkingArea.Top;
				}
				else if (cy + Height > Screen.PrimaryScreen.WorkingArea.Bottom)
				{
					cy = Screen.PrimaryScreen.WorkingArea.Bottom - Height - 1;
				}
				Location = new Point(cx, cy);
			}
			catch (Exception)
			{
				Location = new Point(200, 200);
			}

			// Initialize the program
			try
			{
				ModifySystemMenu();
				// The delegates are used by SetCompletion and SetProgress to marshal engine
				// callbacks to the UI thread. They must exist before the engine can call back.
				m_SetCompletionDelegate = new SetCompletionCallback(SetCompletion);
				m_SetProgressDelegate = new SetProgressCallback(SetProgress);
				m_iEngine = new CVeldaLin();
				// /maxOnly applies the logging change and closes before any callback is registered
				// or any UI is filled.
				if (m_bSetMaxLoggingOnly)
				{
					/*Execute this command
					 *BranoLin.exe /maxOnly /hide /embedded
					 */
					m_iEngine.KeepLoggingChange();
					Close();
					return;
				}
				// Bind delegate function to process call back. Legacy transition.
				m_iEngine.RegisterDelegateProgressCallback(OnProgress);
				m_iEngine.RegisterDelegateCompletionCallback(OnCompletion);

				try
				{
					// DateTimePicker.MinimumDateTime means no start date was given, so the
					// engine's stored start time is used. If the picker rejects the value, for
					// example a date before its MinDate of 1970-01-01, today is used.
					dateTimePicker.Value = m_initDT == DateTimePicker.MinimumDateTime ?
											m_iEngine.GetStartTime() : m_initDT;
				}
				catch (Exception)
				{
					dateTimePicker.Value = DateTime.Today;
				}

				// UInt32.MaxValue means no filter was given, so the set stored by the engine is
				// used instead.
				if (m_initFilter == System.UInt32.MaxValue)
				{
					m_initFilter = m_iEngine.GetObjectsToCollect();
				}

				// Each list item maps to one bit, shifted left from FilterMaskBase by its index:
				// item 0 is 0x01000000, item 1 is 0x02000000, item 2 is 0x04000000. The order must
				// match the AddRange above and the sum built in Collect.
				for (int i = 0, mask = (int)FilterMaskBase; i < checkedListBox.Items.Count; ++i, mask <<= 1)
				{
					checkedListBox.SetItemChecked(i, (m_initFilter & mask) != 0);
				}

				EnableCollection(true);
				try
				{
					if (m_initFilePath.Length == 0)
					{
						m_initFilePath = GetRegValue(AppKey, MRUValueName, "");
					}
					// package name is suggested with machine info if no tuple given
					if (m_initFilePath.Length == 0)
					{
						m_initFilePath = GetMachineInfo();
					}
					textBoxPackagePath.Text = m_initFilePath;
				}
				catch (Exception)
				{
					textBoxPackagePath.Clear();
				}
				textBoxPackagePath.Focus();
				StatusText = "IDS_COLLECTION_HELP";
				if (m_bSilent)
				{
					// The minimal should be after load. The taskbar is left first, since Mono restores
					// a minimised window when it recreates the handle for ShowInTaskbar.
					BeginInvoke(new MethodInvoker(delegate
					{
						Minimize(true);
						WindowState = FormWindowState.Minimized;
						Collect();
					}));
				}
			}
			catch (Exception e1)
			{
				Console.WriteLine(e1.Message);
				Console.WriteLine(e1.StackTrace);
				MessageBoxEx.Show(this, ResourceMgr.GetString("IDS_ERR_ENGINE_INIT_FAILURE"), Text, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
				Close();
			}
		}

		/// <summary>
		/// 	Modify system menu, append help and about menu
		/// </summary>
		void ModifySystemMenu()
		{
			try
			{
				SystemMenu systemMenu = SystemMenu.FromForm(this);
				systemMenu.AppendSeparator();
				// The Help entry is added only when the help file exists on disk.
				if (File.Exists(helpProvider.HelpNamespace))
				{
					systemMenu.AppendMenu(m_HelpID, GetString("IDS_HELP_MENU"));
				}
				systemMenu.AppendMenu(m_AboutID, GetString("IDS_ABOUT_MENU"));
				systemMenu.AppendMenu(m_ClearLogID, GetString("IDS_CLEAR_LOGS"));

				// A 16x16 copy of the form icon is used as the menu item bitmap.
				Icon icon = new Icon(Icon, 16, 16);
				systemMenu.SetMenuItemBitmaps(m_AboutID, icon.ToBitmap().GetHbitmap(), icon.ToBitmap().GetHbitmap());
			}
			catch (NoSystemMenuException)
			{
			}
		}

		/// <summary>
		/// Here buttonCancel.Enabled stands for "collection running". A user close then asks first.
		/// Any other close reason cancels without asking.
		/// </summary>
		void BranoLin_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (m_iEngine != null)
			{
				if (buttonCancel.Enabled)
				{
					if (e.CloseReason != CloseReason.UserClosing || ConfirmClosing())
					{
						CancelCollection();
					}
					else
					{
						e.Cancel = true;
						return;
					}
				}
				// A standalone user close keeps the logging change. Unless run from the CS loader,
				// the form is only hidden and stays alive, so Cleanup below is skipped on that
				// path, and the position is still saved.
				if (!m_bEmbedded && e.CloseReason == CloseReason.UserClosing)
				{
					m_iEngine.KeepLoggingChange();
					if (!m_bCsLoader)
					{
						Hide();
						e.Cancel = true;
					}
				}
				if (!e.Cancel)
				{
					m_iEngine.Cleanup();
				}
			}
			// The position is written as DWORDs under AppKey. BranoLin_Load reads it back on the
			// next start.
			if (e.CloseReason == CloseReason.UserClosing)
			{
				// Save current location
				Microsoft.Win32.Registry.SetValue(AppKey, LocationXValueName, Location.X, RegistryValueKind.DWord);
				Microsoft.Win32.Registry.SetValue(AppKey, LocationYValueName, Location.Y, RegistryValueKind.DWord);
				if (!m_bCsLoader)
				{
					Hide();
					e.Cancel = true;
					return;
				}
			}
		}

		void buttonCollect_Click(object sender, EventArgs e)
		{
			Collect();
		}

		void ShowToolTip(Control control, string strID)
		{
			string message = GetString(strID);
			toolStripStatusLabel.Text = message;
			// One tooltip serves every call and is disposed with the form's components.
			if (m_toolTip == null)
			{
				m_toolTip = new ToolTip(components);
			}
			m_toolTip.SetToolTip(control, message);
			m_toolTip.Show(message, control, 2000);
		}

		/// <summary>
		/// 	This method is called when		1. User clicks collect button => silent = false.
		/// 									2. Load with silent command line 	=> silent = true.
		/// </summary>
		void Collect()
		{
			try
			{
				StatusText = null;
				string strPackagePath = CleanupPath(textBoxPackagePath.Text);
				textBoxPackagePath.Text = strPackagePath;
				uint iObjectsToCollect = 0;
				if (m_bSilent)
				{
					// load with silent command line, use specified filter
					iObjectsToCollect = m_initFilter;
					// Only the first, silent collection uses the given filter. Later clicks read
					// the check boxes.
					m_bSilent = false;
				}
				else
				{
					// load is not silent or user click collect button, user checkedListBox filter
					foreach (int index in checkedListBox.CheckedIndices)
					{
						// Indexes are distinct, so adding the shifted bits equals OR-ing them.
						// With items 0 and 2 checked, the result is 0x01000000 + 0x04000000 =
						// 0x05000000.
						iObjectsToCollect += FilterMaskBase << index;
					}
				}
				try
				{
					if (!Directory.Exists(Path.GetDirectoryName(strPackagePath)))
					{
						// The message is a resource ID, and ShowToolTip looks up its text.
						throw new Exception("IDS_ERR_INVALID_PATH");
					}
				}
				catch (Exception e1)
				{
					Console.WriteLine(e1.Message);
					Console.WriteLine(e1.StackTrace);
					// The window is restored so the tooltip can be seen after a silent, minimised
					// start.
					WindowState = FormWindowState.Normal;	// Restore from minimized if silent
					Minimize(false);	// Under Mono the window may be restored already, and no Resize follows
					textBoxPackagePath.SelectAll();
					textBoxPackagePath.Focus();
					ShowToolTip(textBoxPackagePath, e1.Message);
					return;
				}
				// The overwrite prompt is skipped only for the exact file picked in the Save
				// dialog. Both sides are compared in lower case. The stored name is cleared below,
				// so the skip applies to one collection only.
				if (!m_bEmbedded && strPackagePath.ToLower() != m_strBrowsedFile && File.Exists(strPackagePath))
				{
					WindowState = FormWindowState.Normal;	// Restore from minimized if silent
					// Packages are overwritten silently only if this .zip file is selected with BROWSE.
					// In other cases confirm overwriting.
					ResourceManager ResMgr = ResourceMgr;
					if (MessageBoxEx.Show(this, string.Format(ResMgr.GetString("IDS_CONFIRM_OVERWRITE"), Path.GetFileName(strPackagePath)), ResMgr.GetString("IDS_CONFIRM_OVERWRITE_TITLE"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
					{
						return;
					}
				}
				m_strBrowsedFile = "";
				if (!m_bEmbedded)
				{
					// The path is remembered for the next run before collection starts, so it is
					// kept even if collection fails.
					Microsoft.Win32.Registry.SetValue(AppKey, MRUValueName, strPackagePath);
				}
				notifyIcon.Text = GetString("IDS_COLLECTING");
				// The inputs are disabled and Cancel is enabled before the engine starts. A
				// successful start ends through SetCompletion. Only a false return is undone here.
				EnableCollection(false);
				m_iEngine.SetObjectsToCollect(iObjectsToCollect);
				m_iEngine.SetStartTime(dateTimePicker.Value);
				if (!m_iEngine.Collect(strPackagePath))
				{
					StatusText = "IDS_COLLECTION_FAILED";
					notifyIcon.Text = StatusText;
					EnableCollection(true);
				}
			}
			catch (Exception e2)
			{
				Console.WriteLine(e2.Message);
				Console.WriteLine(e2.StackTrace);
				// An embedded window has no status bar for the user to read, so a failure closes
				// it.
				if (m_bEmbedded)
				{
					Close();
				}
				else
				{
					toolStripStatusLabel.Text = e2.Message;
					notifyIcon.Text = GetString("IDS_COLLECTION_FAILED");
					EnableCollection(true);
				}
			}
		}

		void buttonCancel_Click(object sender, EventArgs e)
		{
			CancelCollection();
		}
		void CancelCollection()
		{
			StatusText = "IDS_CANCEL";
			buttonCancel.Enabled = false;
			m_iEngine.CancelCollection();
			EnableCollection(true);
			StatusText = "IDS_COLLECTION_CANCELLED";
			// UI will be updated by OnCollectFinish
		}

		void textBoxPackagePath_TextChanged(object sender, EventArgs e)
		{
			StatusText = null;
			buttonCollect.Enabled = ShouldEnableCollectBtn;
		}

		void buttonBrowse_Click(object sender, EventArgs e)
		{
			StatusText = null;
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Title = GetString("IDS_FILE_DIALOG_TITLE");
			saveFileDialog.Filter = GetString("IDS_FILE_DIALOG_FILTER");
			if (textBoxPackagePath.TextLength > 0)
			{
				saveFileDialog.InitialDirectory = Path.GetDirectoryName(textBoxPackagePath.Text);
				saveFileDialog.FileName = Path.GetFileName(textBoxPackagePath.Text);
			}
			if (saveFileDialog.ShowDialog() == DialogResult.OK)
			{
				textBoxPackagePath.Text = saveFileDialog.FileName;
				m_strBrowsedFile = saveFileDialog.FileName.ToLower();
			}
		}

		void buttonSelectAll_Click(object sender, EventArgs e)
		{
			EnableSelections(true);
		}

		void buttonClearAll_Click(object sender, EventArgs e)
		{
			EnableSelections(false);
		}

		void EnableSelections(bool bEnable)
		{
			StatusText = null;
			for (int i = 0; i < checkedListBox.Items.Count; ++i)
			{
				checkedListBox.SetItemChecked(i, bEnable);
			}
			UpdateBtns();
		}

		void checkedListBox_SelectedValueChanged(object sender, EventArgs e)
		{
			UpdateBtns();
		}

		void checkedListBox_DoubleClick(object sender, EventArgs e)
		{
			UpdateBtns();
		}

		void UpdateBtns()
		{
			buttonCollect.Enabled = ShouldEnableCollectBtn;
			buttonSelectAll.Enabled = !AllSelected;
			buttonClearAll.Enabled = checkedListBox.CheckedIndices.Count > 0;
		}

		bool ConfirmClosing()
		{
			// When embedded, closing is always confirmed without a prompt.
			return m_bEmbedded || MessageBoxEx.Show(this, ResourceMgr.GetString("IDS_CLOSE_WARNING"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
		}

		/// <summary>
		/// 	Override for handling messaged other than native edit control notification
		/// </summary>
		/// <param name="m"></param>
		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			if (m.Msg == (int)WindowMessages.wmSysCommand)
			{
				int wParam = (int)m.WParam;
				switch (wParam)
				{
				// wParam is compared against the custom IDs appended by ModifySystemMenu.
				// base.WndProc always runs afterwards, so standard system commands still work.
				case m_AboutID:
					BranoLinAbout dlg = new BranoLinAbout(ref m_ResourceManager);
					dlg.ShowDialog(this);
					break;
				case m_HelpID:
					Help.ShowHelp(this, helpProvider.HelpNamespace);
					break;
				// Log clearing cannot be cancelled, so Cancel stays disabled. The end arrives
				// through SetCompletion with a null path.
				case m_ClearLogID:
					notifyIcon.Text = GetString("IDS_CLEARING");
					EnableCollection(false);
					buttonCancel.Enabled = false;
					m_iEngine.CleanLogFiles();
					break;
				}
			}
			base.WndProc(ref m);
		}

		void SetCompletion(string strPackagePath, uint uiCollected)
		{
			// The engine may report from another thread. Invoke runs this on the UI thread and
			// blocks the caller until it returns.
			if (labelPackagePath.InvokeRequired)
			{
				Invoke(m_SetCompletionDelegate, new Object[] { strPackagePath, uiCollected });
				return;
			}

			// A null path is not a package result. uiCollected == UInt32.MaxValue means cancelled,
			// and any other value means log clearing finished. For a package, 0 means failure.
			if (strPackagePath == null)
			{
				if (uiCollected == System.UInt32.MaxValue)
				{
					Console.WriteLine("OnCompletion(cancelled)");
					StatusText = "IDS_COLLECTION_CANCELLED";
				}
				else
				{
					Console.WriteLine("OnCompletion(clear log)");
					StatusText = "IDS_CLEARLOG_FINISHED";
				}
			}
			else
			{
				Console.WriteLine("OnCompletion(strPackagePath = {0}, uiCollected = {1:X})", strPackagePath, uiCollected);
				StatusText = (uiCollected != 0) ? "IDS_COLLECTION_FINISHED" : "IDS_COLLECTION_FAILED";
			}
			// The window is restored so the completion prompt is not hidden behind a minimised or
			// tray-only window.
			WindowState = FormWindowState.Normal;	// Restore from minimized if silent
			Minimize(false);	// Under Mono the window may be restored already, and no Resize follows
			notifyIcon.Text = Text;
			EnableCollection(true);
			if (strPackagePath != null)
			{
				CompletedPrompt(strPackagePath, uiCollected);
			}
		}

		void SetProgress(string strStatus)
		{
			if (labelPackagePath.InvokeRequired)
			{
				Invoke(m_SetProgressDelegate, new Object[] { strStatus });
				return;
			}
			toolStripStatusLabel.Text = strStatus;
		}

		void EnableCollection(bool bEnable)
		{
			labelPackagePath.Enabled = bEnable;
			textBoxPackagePath.Enabled = bEnable;
			buttonBrowse.Enabled = bEnable;
			labelColItems.Enabled = bEnable;
			checkedListBox.Enabled = bEnable;
			labelStartTime.Enabled = bEnable;
			dateTimePicker.Enabled = bEnable;
			buttonSelectAll.Enabled = bEnable && !AllSelected;
			buttonClearAll.Enabled = bEnable && 0 < checkedListBox.CheckedIndices.Count;
			buttonCollect.Enabled = bEnable && ShouldEnableCollectBtn;
			// Cancel is enabled exactly when the inputs are disabled. FormClosing relies on this.
			buttonCancel.Enabled = !bEnable;
		}

		void CompletedPrompt(string strPackagePath, uint uiResult)
		{
			try
			{
				DialogResult dialogResult = MessageBoxEx.Show(this, string.Format(ResourceMgr.GetString((uiResult != 0) ? "IDS_SUCCESS_INFO" : "IDS_FAIL_INFO"), Path.GetFileName(strPackagePath)), Text, MessageBoxButtons.YesNo, (uiResult != 0) ? MessageBoxIcon.Information : MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				if (dialogResult == DialogResult.Yes)
				{
					Process proc = new Process();
					// On success, Explorer opens with the package selected. On failure, the path
					// itself is started through the shell. Any error from either is only logged.
					if (uiResult != 0)
					{
						proc.StartInfo.FileName = "explorer.exe";
						proc.StartInfo.CreateNoWindow = true;
						proc.StartInfo.Arguments = "/select," + strPackagePath;
					}
					else
					{
						proc.StartInfo.FileName = strPackagePath;
					}
					proc.Start();
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				Console.WriteLine(e.StackTrace);
			}
		}

		#endregion

		#region Private Properties

		string StatusText
		{
			get
			{
				return toolStripStatusLabel.Text;
			}
			set
			{
				// The setter takes a resource ID, and null clears the label. The getter returns
				// the displayed, localised text.
				toolStripStatusLabel.Text = (value == null) ? "" : GetString(value);
			}
		}

		bool ShouldEnableCollectBtn
		{
			get
			{
				return (textBoxPackagePath.TextLength > 0) && (checkedListBox.CheckedIndices.Count > 0);
			}
		}

		bool AllSelected
		{
			get
			{
				return (checkedListBox.CheckedIndices.Count == checkedListBox.Items.Count);
			}
		}

		#endregion

		#region Private Functions (resource predefined)

		string GetString(string strId)
		{
			return m_ResourceManager.GetString(strId);
		}

		uint FilterMaskBase { get { return CVeldaLinDefines.cSWCatApp; } }

		string AppKey { get { return 
                                    "HKEY_CURRENT_USER\\SOFTWARE\\JalleTro Inc\\Diagnostics Utility"; } }

		string MRUValueName { get { return "MRU"; } }

		string LocationXValueName { get { return "X"; } }
		string LocationYValueName { get { return "Y"; } }

		string RestoreLogLevelOnExitValueName { get { return "RestoreLogLevel";} }
		string DriverLoggingWarned { get { return "DriverLoggingWarned"; } }

		string ComputerSystem { get { return "Win32_ComputerSystem"; } }
		string OperatingSystem { get { return "Win32_OperatingSystem"; } }

		string Manufacturer { get { return "Manufacturer"; } }
		string Model { get { return "Model"; } }
		string Caption { get { return "Caption"; } }

		/// <summary>
		/// The language subfolder is preferred, for example exeDir\de\&lt;help file&gt;. Otherwise
		/// the copy next to the executable is used.
		/// </summary>
		string HelpFileFullPath
		{
			get
			{
				// Help file path is <ExeDir\HelpFileName  +  ExeDir\<2-char-lang>\HelpFileName
				string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
                string filename = @"JalleTro Diagnostics Utility Online Help.chm";
                string path = Path.Combine(exeDir, Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
                path = Path.Combine(path, filename);
                if(!File.Exists(path))
				    return Path.Combine(exeDir, filename);
                else
                    return path;
            
			}
		}

		#endregion

		#region Private Functions (legacy from 9X)

		/// <summary>
		/// 	Restore or minimize window while "resize"
		/// </summary>
		void BranoLin_Resize(object sender, EventArgs e)
		{
			Minimize(WindowState == FormWindowState.Minimized);
		}

		/// <summary>
		/// 	Embedded case or Restore window, hide tray icon or show about system menu. Standalone case, create a tray icon and hide window.
		/// </summary>
		/// <param name="bMin"></param>
		void Minimize(bool bMin)
		{
			if (m_bEmbedded)
			{
				ShowInTaskbar = false;
				notifyIcon.Visible = false;
				return;
			}
			// The tray icon's visibility is the minimised state, so repeated Resize calls do
			// nothing. Restoring re-adds the system menu entries. An embedded window never uses
			// the tray.
			if (notifyIcon.Visible == bMin)
			{
				return;
			}
			ShowInTaskbar = !bMin;
			notifyIcon.Visible = bMin;
			if (bMin)
			{
				notifyIcon.ShowBalloonTip(500);
			}
			else
			{
				ModifySystemMenu();
			}
		}

		/// <summary>
		/// 	Backslashes are used as directory separators in paths, replace multiple sequential backslashes in the input string with singles.
		/// 	Replace backslashes followed by spaces and backslashes in the input string with singles.
		/// 	Make sure after all that the resulting string has an extension.
		/// 	If the directory section of the string is empty after all then change it to the documents directory
		/// </summary>
		string CleanupPath(string strPath)
		{
			// Each replacement repeats until none is left. For example, "C:\\\a \b" becomes
			// "C:\a\b".
			strPath = ReplaceString(strPath, "\\\\", "\\");
			strPath = ReplaceString(strPath, " \\", "\\");
			string strExt = ".zip";
			// The comparison is case-sensitive, so "x.ZIP" becomes "x.ZIP.zip".
			if (Path.GetExtension(strPath) != strExt)
			{
				strPath = strPath + strExt;
			}
			// A bare file name is placed in My Documents. For example, "logs" becomes
			// "<Documents>\logs.zip".
			if (Path.GetDirectoryName(strPath).Length == 0)
			{
				strPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), strPath); // My Documents folder
			}
			return strPath;
		}

		string ReplaceString(string str, string strOld, string strNew)
		{
			// String.Replace is a single pass, so the loop repeats until no match remains. strNew
			// must not contain strOld, or the loop never ends.
			while (str.Contains(strOld))
			{
				str = str.Replace(strOld, strNew);
			}
			return str;
		}

		void notifyIcon_DoubleClick(object sender, EventArgs e)
		{
			WindowState = FormWindowState.Normal;
			Minimize(false);	// Under Mono the window may be restored already, and no Resize follows
		}

		void dateTimePicker_ValueChanged(object sender, EventArgs e)
		{
			StatusText = null;
			// A future date is clamped to today. Setting Value raises this handler again, but the
			// second pass finds no future date and stops.
			if (dateTimePicker.Value > DateTime.Today)
			{
				ShowToolTip(dateTimePicker, "IDS_FUTURE_DATE");
				dateTimePicker.Value = DateTime.Today;
			}
		}

		#endregion

		#region Static Functions

		/// <summary>
		/// 	To get the value of registry key.
		/// </summary>
		/// <param name="key">Full path of the key.</param>
		/// <param name="value">Name of the value to get.</param>
		/// <param name="defValue">The default value to be returned if the value doesn't exist.</param>
		/// <returns>return the value or the default value if value doesn't exist.</returns>
		string GetRegValue(string key, string value, object defValue)
		{
			try
			{
				// GetValue returns null when the key is missing and defValue when only the value
				// is missing. Errors also fall back to defValue, so a string is always returned.
				object oValue = Registry.GetValue(key, value, defValue);
				if (oValue != null)
				{
					return oValue.ToString();
				}
			}
			catch (Exception)
			{
			}
			return (defValue == null) ? "" : defValue.ToString();
		}

		/// <summary>
		/// 	Get machine information, concatenates with underscores as below:
		/// 	{Manufacturer}_{model}_{os}_{sp}_{platform}
		/// </summary>
		/// <returns>
		/// 	Machine info string
		/// </returns>
		string GetMachineInfo()
		{
			// Every piece from GetSystemInfo already ends in "_", so the format adds no
			// separators, giving a name such as "Maker_Model_OS caption_x64". CleanupPath later
			// adds ".zip" and the Documents folder.
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0}{1}{2}",
							GetSystemInfo(ComputerSystem, Manufacturer),
							GetSystemInfo(ComputerSystem, Model),
							GetSystemInfo(OperatingSystem, Caption));
			if (Environment.OSVersion.ServicePack.Length > 0)
			{
				sb.AppendFormat("SP{0}_", Environment.OSVersion.ServicePack);
			}
			sb.Append(Environment.Is64BitOperatingSystem ? "x64" : "Win32");
			return sb.ToString();
		}

		/// <summary>
		/// 	Get system information, e.g. distributor, version, name of computer or operating system, concatenates with underscores as below:
		/// 	e.g. {ClassName}.Win32_ComputerSystem={Manufacturer}_{model}
		/// </summary>
		/// <param name="strSystem">
		/// 	Management class name used to get a resource enumerator.
		/// </param>
		/// <param name="strProperty">
		/// 	Resource property name, such as name of computer or operating system.
		/// </param>
		/// <returns>
		/// 	System info string
		/// </returns>
		string GetSystemInfo(string strSystem, string strProperty)
		{
			StringBuilder sb = new StringBuilder();
			ManagementClass mgmtClass = new ManagementClass(strSystem);
			foreach (var iter in mgmtClass.GetInstances())
			{
				// Values from every instance are appended in enumeration order, and empty ones are
				// skipped. An exception here reaches the caller, and BranoLin_Load then clears the
				// path box.
				string strPropertyValue = ((ManagementObject)iter)[strProperty].ToString();
				if (strPropertyValue.Length > 0)
				{
					sb.AppendFormat("{0}_", strPropertyValue);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// 	Get the dynamic resource manager
		/// </summary>

		static ResourceManager ResourceMgr
		{
			get
			{
				// A new manager is built on each call, so static methods can use it without a form
				// instance.
				return new ResourceManager("VeldaLin.Resources.BranoLinLang", Assembly.GetExecutingAssembly());
			}
		}

		/// <summary>
		/// 	Show message box with formatted string, all strings got from resource
		/// </summary>
		/// <param name="strFormatMsgID">
		/// 	String ID from resource, which can contain parameter placeholders, e.g. "Transferring (%1) to (%2)..."
		/// </param>
		/// <param name="bError">
		/// 	Whether it's an error message
		/// </param>
		/// <param name="strParam1">
		/// 	Parameter for %1, .e.g. str1
		/// </param>
		/// <param name="strParam2">
		/// 	Parameter for %2, .e.g. str2
		/// </param>
		public static void ShowFormattedMessage2(string strFormatMsgID, bool bError, string strParam1, string strParam2)
		{
			ResourceManager ResMgr = ResourceMgr;
			ShowMessage(string.Format(ResMgr.GetString(strFormatMsgID), strParam1, strParam2), bError, ResMgr);
		}

		/// <summary>
		/// 	Show message box with string from resource
		/// </summary>
		/// <param name="strMsgID">
		/// 	String ID from resource, e.g. "Collection Cancelled"
		/// </param>
		/// <param name="bError">
		/// 	Whether it's an error message
		/// </param>
		public static void ShowMessage(string strMsgID, bool bError)
		{
			ResourceManager ResMgr = ResourceMgr;
			ShowMessage(ResMgr.GetString(strMsgID), bError, ResMgr);
		}
		
		static void ShowMessage(string strMsg, bool bError, ResourceManager rm)
		{
			MessageBoxEx.Show(strMsg, rm.GetString("IDS_APP_TITLE"), MessageBoxButtons.OK, bError ? MessageBoxIcon.Hand : MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
		}
		#endregion

		#region Notification Objects from Inside and Outside
		/// <summary>
		/// 	Notification objects from Engine
		/// </summary>
        private delegate void SetCompletionCallback(string strPackagePath, uint uiCollected);
		private delegate void SetProgressCallback(string strStatus);
		private SetCompletionCallback	m_SetCompletionDelegate;
		private SetProgressCallback		m_SetProgressDelegate;


		private IVeldaLin m_iEngine;

		#endregion
	}
}
