/*
 * Drives an external console program against a receiver on a COM port, as one child window of a
 * multi-document parent. Each menu or button handler checks that the configured executable exists,
 * clears the message pane, enters the run state with ToggleButtons(true) and starts the
 * ConsoleThread in a chosen state. Output lines from the thread's stdout and stderr readers are
 * marshalled with Invoke onto the form's thread. There OnMessage pulls settings out of them and
 * OnError drives the progress bar. The process exit comes back to OnExit, which restores the
 * controls, reacts to the receiver type held by the parent and may chain a further step through
 * one of two timers. Port number, baud rates and the install list live in this form, are copied
 * into the console thread by the property setters, and are saved and loaded as XML whose element
 * names FileSave and Open share.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace Raven.DorsaTro
{
	/// <summary>
	/// Each instance owns its own ConsoleThread, port settings and install list, so several windows
	/// can work on different ports; only maxProgressValue is static and shared by every instance.
	/// </summary>
	internal sealed class MainForm : System.Windows.Forms.Form
	{
		#region VC Generated Support Routines
		private System.Windows.Forms.MainMenu MainMenu;
		private System.Windows.Forms.MenuItem FileMenu;
		private System.Windows.Forms.MenuItem PortMenu;
		private System.Windows.Forms.MenuItem PortSettingsMenu;
		private System.Windows.Forms.MenuItem PortAutobaudMenu;
		private System.Windows.Forms.MenuItem PortAutodetectMenu;
		private System.Windows.Forms.MenuItem OptionsInstallMenu;
		private System.Windows.Forms.RichTextBox MessageEdit;
		private System.Windows.Forms.StatusBar StatusBar;
		private System.Windows.Forms.Panel ProgressPanel;
		private System.Windows.Forms.Button AbortButton;
		private System.Windows.Forms.ProgressBar ProgressBar;
		private System.Windows.Forms.StatusBarPanel StatusPanel;
        private System.Windows.Forms.MenuItem FileCloseMenu;
        private System.Windows.Forms.MenuItem FileSaveMenu;
        private System.Windows.Forms.MenuItem OptionsMenu;
        private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.Button InstallButton;
		private System.Windows.Forms.StatusBarPanel DownloadBaudPanel;
		private System.Windows.Forms.StatusBarPanel ConnectionBaudPanel;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.SaveFileDialog SaveLogDialog;
		private System.Windows.Forms.MenuItem FileSaveLogMenu;
		private System.Windows.Forms.MenuItem OptionsReloadMenu;
		private System.Windows.Forms.Panel ProductPanel;
		private System.Windows.Forms.Label ProductLabel;
		private System.Windows.Forms.ComboBox ProductCombo;
		private System.Windows.Forms.MenuItem ToolsMenu;
		private System.Windows.Forms.MenuItem ToolsAuthorizationMenu;
      /// <summary>
      /// SynchronizingObject is the form, so Elapsed is raised on the form's thread; OnExit starts
      /// this timer to move from the serial-number step on to authorization.
      /// </summary>
      private System.Timers.Timer AuthorizationDelay;
      private System.Windows.Forms.OpenFileDialog OpenFileDialog;
      private System.Windows.Forms.Button DetectReceiverType;
      private System.Windows.Forms.Button btnUpdatePhoenixFirmware;
      /// <summary>
      /// Forms timer enabled from construction with a 3000 ms interval; its Tick acts only while
      /// timerStartP300Install is set, giving OnExit a delayed way to start the engine install.
      /// </summary>
      private System.Windows.Forms.Timer ApplicationThreadExitTimer;
      private System.Windows.Forms.MenuItem ToolsDownloadMenu;
		private System.ComponentModel.IContainer components;
	
		/// <summary>
		/// The component container holds ApplicationThreadExitTimer, so disposing it stops that
		/// timer before the base form releases its controls.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		/// <summary>
		/// Builds the menus, message pane, status bar and bottom panel and hooks each handler in
		/// this class to its control; the product combo and Abort button start disabled, Auto
		/// Reload starts checked, and the caption matches what SetTitle gives for port 1.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof (MainForm));
			this.MainMenu = new System.Windows.Forms.MainMenu();
			this.FileMenu = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.FileSaveMenu = new System.Windows.Forms.MenuItem();
			this.FileCloseMenu = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.FileSaveLogMenu = new System.Windows.Forms.MenuItem();
			this.PortMenu = new System.Windows.Forms.MenuItem();
			this.PortSettingsMenu = new System.Windows.Forms.MenuItem();
			this.PortAutobaudMenu = new System.Windows.Forms.MenuItem();
			this.PortAutodetectMenu = new System.Windows.Forms.MenuItem();
			this.OptionsMenu = new System.Windows.Forms.MenuItem();
			this.OptionsReloadMenu = new System.Windows.Forms.MenuItem();
			this.OptionsInstallMenu = new System.Windows.Forms.MenuItem();
			this.ToolsMenu = new System.Windows.Forms.MenuItem();
			this.ToolsAuthorizationMenu = new System.Windows.Forms.MenuItem();
			this.MessageEdit = new System.Windows.Forms.RichTextBox();
			this.StatusBar = new System.Windows.Forms.StatusBar();
			this.ConnectionBaudPanel = new System.Windows.Forms.StatusBarPanel();
			this.DownloadBaudPanel = new System.Windows.Forms.StatusBarPanel();
			this.StatusPanel = new System.Windows.Forms.StatusBarPanel();
			this.ProgressPanel = new System.Windows.Forms.Panel();
			this.ProductPanel = new System.Windows.Forms.Panel();
			this.btnUpdatePhoenixFirmware = new System.Windows.Forms.Button();
			this.DetectReceiverType = new System.Windows.Forms.Button();
			this.InstallButton = new System.Windows.Forms.Button();
			this.ProgressBar = new System.Windows.Forms.ProgressBar();
			this.AbortButton = new System.Windows.Forms.Button();
			this.ProductLabel = new System.Windows.Forms.Label();
			this.ProductCombo = new System.Windows.Forms.ComboBox();
			this.SaveLogDialog = new System.Windows.Forms.SaveFileDialog();
			this.AuthorizationDelay = new System.Timers.Timer();
			this.OpenFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.ApplicationThreadExitTimer = new System.Windows.Forms.Timer(this.components);
			this.ToolsDownloadMenu = new System.Windows.Forms.MenuItem();
			((System.ComponentModel.ISupportInitialize)(this.ConnectionBaudPanel)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.DownloadBaudPanel)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StatusPanel)).BeginInit();
			this.ProgressPanel.SuspendLayout();
			this.ProductPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.AuthorizationDelay)).BeginInit();
			this.SuspendLayout();
			// 
			// MainMenu
			// 
			this.MainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.FileMenu,
																					 this.PortMenu,
																					 this.OptionsMenu,
																					 this.ToolsMenu});
			// 
			// FileMenu
			// 
			this.FileMenu.Index = 0;
			this.FileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuItem1,
																					 this.FileSaveMenu,
																					 this.FileCloseMenu,
																					 this.menuItem2,
																					 this.FileSaveLogMenu});
			this.FileMenu.MergeType = System.Windows.Forms.MenuMerge.MergeItems;
			this.FileMenu.Text = "&File";
			this.FileMenu.Popup += new System.EventHandler(this.FileMenu_Popup);
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MergeOrder = 5;
			this.menuItem1.Text = "-";
			// 
			// FileSaveMenu
			// 
			this.FileSaveMenu.Index = 1;
			this.FileSaveMenu.MergeOrder = 6;
			this.FileSaveMenu.Text = "&Save";
			this.FileSaveMenu.Click += new System.EventHandler(this.FileSaveMenu_Click);
			// 
			// FileCloseMenu
			// 
			this.FileCloseMenu.Index = 2;
			this.FileCloseMenu.MergeOrder = 8;
			this.FileCloseMenu.Text = "&Close";
			this.FileCloseMenu.Click += new System.EventHandler(this.FileCloseMenu_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 3;
			this.menuItem2.MergeOrder = 9;
			this.menuItem2.Text = "-";
			// 
			// FileSaveLogMenu
			// 
			this.FileSaveLogMenu.Index = 4;
			this.FileSaveLogMenu.MergeOrder = 10;
			this.FileSaveLogMenu.Text = "Save &Log...";
			this.FileSaveLogMenu.Click += new System.EventHandler(this.FileSaveLogMenu_Click);
			// 
			// PortMenu
			// 
			this.PortMenu.Index = 1;
			this.PortMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.PortSettingsMenu,
																					 this.PortAutobaudMenu,
																					 this.PortAutodetectMenu});
			this.PortMenu.MergeOrder = 1;
			this.PortMenu.Text = "COM &Port";
			// 
			// PortSettingsMenu
			// 
			this.PortSettingsMenu.Index = 0;
			this.PortSettingsMenu.Text = "&Settings...";
			this.PortSettingsMenu.Click += new System.EventHandler(this.SettingsComMenu_Click);
			// 
			// PortAutobaudMenu
			// 
			this.PortAutobaudMenu.Index = 1;
			this.PortAutobaudMenu.Text = "Auto&baud";
			this.PortAutobaudMenu.Click += new System.EventHandler(this.PortAutobaudMenu_Click);
			// 
			// PortAutodetectMenu
			// 
			this.PortAutodetectMenu.Index = 2;
			this.PortAutodetectMenu.Text = "Auto&detect";
			this.PortAutodetectMenu.Click += new System.EventHandler(this.PortAutodetectMenu_Click);
			// 
			// OptionsMenu
			// 
			this.OptionsMenu.Index = 2;
			this.OptionsMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.OptionsReloadMenu,
																						this.OptionsInstallMenu});
			this.OptionsMenu.MergeOrder = 2;
			this.OptionsMenu.Text = "&Options";
			// 
			// OptionsReloadMenu
			// 
			this.OptionsReloadMenu.Checked = true;
			this.OptionsReloadMenu.Index = 0;
			this.OptionsReloadMenu.Text = "Auto &Reload";
			this.OptionsReloadMenu.Click += new System.EventHandler(this.OptionsReloadMenu_Click);
			// 
			// OptionsInstallMenu
			// 
			this.OptionsInstallMenu.Index = 1;
			this.OptionsInstallMenu.Text = "&Install List...";
			this.OptionsInstallMenu.Click += new System.EventHandler(this.OptionsInstallMenu_Click);
			// 
			// ToolsMenu
			// 
			this.ToolsMenu.Index = 3;
			this.ToolsMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.ToolsDownloadMenu,
																					  this.ToolsAuthorizationMenu});
			this.ToolsMenu.MergeOrder = 3;
			this.ToolsMenu.Text = "&Tools";
			this.ToolsMenu.Click += new System.EventHandler(this.ToolsMenu_Click);
			// 
			// ToolsAuthorizationMenu
			// 
			this.ToolsAuthorizationMenu.Index = 1;
			this.ToolsAuthorizationMenu.Text = "&Authorization...";
			this.ToolsAuthorizationMenu.Click += new System.EventHandler(this.ToolsAuthorizationMenu_Click);
			// 
			// MessageEdit
			// 
			this.MessageEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.MessageEdit.Location = new System.Drawing.Point(0, 0);
			this.MessageEdit.Name = "MessageEdit";
			this.MessageEdit.ReadOnly = true;
			this.MessageEdit.Size = new System.Drawing.Size(504, 236);
			this.MessageEdit.TabIndex = 0;
			this.MessageEdit.Text = "";
			this.MessageEdit.TextChanged += new System.EventHandler(this.MessageEdit_TextChanged);
			// 
			// StatusBar
			// 
			this.StatusBar.Location = new System.Drawing.Point(0, 355);
			this.StatusBar.Name = "StatusBar";
			this.StatusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																						 this.ConnectionBaudPanel,
																						 this.DownloadBaudPanel,
																						 this.StatusPanel});
			this.StatusBar.ShowPanels = true;
			this.StatusBar.Size = new System.Drawing.Size(504, 22);
			this.StatusBar.TabIndex = 1;
			// 
			// ConnectionBaudPanel
			// 
			this.ConnectionBaudPanel.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.ConnectionBaudPanel.Text = "Connect:";
			this.ConnectionBaudPanel.Width = 162;
			// 
			// DownloadBaudPanel
			// 
			this.DownloadBaudPanel.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.DownloadBaudPanel.Text = "Download:";
			this.DownloadBaudPanel.Width = 162;
			// 
			// StatusPanel
			// 
			this.StatusPanel.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.StatusPanel.Width = 162;
			// 
			// ProgressPanel
			// 
			this.ProgressPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.ProgressPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.ProgressPanel.Controls.Add(this.ProductPanel);
			this.ProgressPanel.Controls.Add(this.InstallButton);
			this.ProgressPanel.Controls.Add(this.ProgressBar);
			this.ProgressPanel.Controls.Add(this.AbortButton);
			this.ProgressPanel.Controls.Add(this.ProductLabel);
			this.ProgressPanel.Controls.Add(this.ProductCombo);
			this.ProgressPanel.Location = new System.Drawing.Point(0, 240);
			this.ProgressPanel.Name = "ProgressPanel";
			this.ProgressPanel.Size = new System.Drawing.Size(504, 116);
			this.ProgressPanel.TabIndex = 2;
			// 
			// ProductPanel
			// 
			this.ProductPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.ProductPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.ProductPanel.Controls.Add(this.btnUpdatePhoenixFirmware);
			this.ProductPanel.Controls.Add(this.DetectReceiverType);
			this.ProductPanel.Location = new System.Drawing.Point(-1, 39);
			this.ProductPanel.Name = "ProductPanel";
			this.ProductPanel.Size = new System.Drawing.Size(504, 37);
			this.ProductPanel.TabIndex = 3;
			// 
			// btnUpdatePhoenixFirmware
			// 
			this.btnUpdatePhoenixFirmware.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnUpdatePhoenixFirmware.Location = new System.Drawing.Point(4, 8);
			this.btnUpdatePhoenixFirmware.Name = "btnUpdatePhoenixFirmware";
			this.btnUpdatePhoenixFirmware.Size = new System.Drawing.Size(156, 24);
			this.btnUpdatePhoenixFirmware.TabIndex = 1;
			this.btnUpdatePhoenixFirmware.Text = "Update Front Panel";
			this.btnUpdatePhoenixFirmware.Click += new System.EventHandler(this.btnUpdatePhoenixFirmware_Click);
			// 
			// DetectReceiverType
			// 
			this.DetectReceiverType.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.DetectReceiverType.Location = new System.Drawing.Point(316, 8);
			this.DetectReceiverType.Name = "DetectReceiverType";
			this.DetectReceiverType.Size = new System.Drawing.Size(184, 24);
			this.DetectReceiverType.TabIndex = 0;
			this.DetectReceiverType.Text = "Detect Receiver Type";
			this.DetectReceiverType.Click += new System.EventHandler(this.DetectReceiverType_Click);
			// 
			// InstallButton
			// 
			this.InstallButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.InstallButton.Location = new System.Drawing.Point(4, 84);
			this.InstallButton.Name = "InstallButton";
			this.InstallButton.Size = new System.Drawing.Size(132, 23);
			this.InstallButton.TabIndex = 2;
			this.InstallButton.Text = "Install";
			this.InstallButton.Click += new System.EventHandler(this.InstallButton_Click);
			// 
			// ProgressBar
			// 
			this.ProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.ProgressBar.Location = new System.Drawing.Point(140, 84);
			this.ProgressBar.Name = "ProgressBar";
			this.ProgressBar.Size = new System.Drawing.Size(280, 23);
			this.ProgressBar.Step = 1;
			this.ProgressBar.TabIndex = 1;
			// 
			// AbortButton
			// 
			this.AbortButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.AbortButton.Enabled = false;
			this.AbortButton.Location = new System.Drawing.Point(424, 84);
			this.AbortButton.Name = "AbortButton";
			this.AbortButton.TabIndex = 0;
			this.AbortButton.Text = "Abort";
			this.AbortButton.Click += new System.EventHandler(this.AbortButton_Click);
			// 
			// ProductLabel
			// 
			this.ProductLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.ProductLabel.Location = new System.Drawing.Point(4, 12);
			this.ProductLabel.Name = "ProductLabel";
			this.ProductLabel.Size = new System.Drawing.Size(64, 16);
			this.ProductLabel.TabIndex = 0;
			this.ProductLabel.Text = "PRODUCT:";
			// 
			// ProductCombo
			// 
			this.ProductCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.ProductCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ProductCombo.Enabled = false;
			this.ProductCombo.Location = new System.Drawing.Point(68, 8);
			this.ProductCombo.Name = "ProductCombo";
			this.ProductCombo.Size = new System.Drawing.Size(424, 21);
			this.ProductCombo.TabIndex = 1;
			this.ProductCombo.Tag = "";
			this.ProductCombo.SelectedIndexChanged += new System.EventHandler(this.ProductCombo_SelectedIndexChanged);
			// 
			// SaveLogDialog
			// 
			this.SaveLogDialog.DefaultExt = "*.TXT";
			this.SaveLogDialog.Filter = "Text File (*.TXT)|*.TXT";
			this.SaveLogDialog.RestoreDirectory = true;
			this.SaveLogDialog.Title = "Save Log File";
			// 
			// AuthorizationDelay
			// 
			this.AuthorizationDelay.SynchronizingObject = this;
			this.AuthorizationDelay.Elapsed += new System.Timers.ElapsedEventHandler(this.AuthorizationDelay_Elapsed);
			// 
			// OpenFileDialog
			// 
			this.OpenFileDialog.DefaultExt = "*.HEX";
			this.OpenFileDialog.Filter = "Hex Files (*.HEX)|*.HEX|All Files (*.*)|*.*";
			this.OpenFileDialog.Title = "Open File to Download";
			// 
			// ApplicationThreadExitTimer
			// 
			this.ApplicationThreadExitTimer.Enabled = true;
			this.ApplicationThreadExitTimer.Interval = 3000;
			this.ApplicationThreadExitTimer.Tick += new System.EventHandler(this.ApplicationThreadExitTimer_Tick);
			// 
			// ToolsDownloadMenu
			// 
			this.ToolsDownloadMenu.Index = 0;
			this.ToolsDownloadMenu.Text = "&Download...";
			this.ToolsDownloadMenu.Click += new System.EventHandler(this.ToolsDownloadMenu_Click);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(504, 377);
			this.Controls.Add(this.ProgressPanel);
			this.Controls.Add(this.StatusBar);
			this.Controls.Add(this.MessageEdit);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.MainMenu;
			this.MinimumSize = new System.Drawing.Size(320, 320);
			this.Name = "MainForm";
			this.Text = "COM 01";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.Load += new System.EventHandler(this.MainForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.ConnectionBaudPanel)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.DownloadBaudPanel)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.StatusPanel)).EndInit();
			this.ProgressPanel.ResumeLayout(false);
			this.ProductPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.AuthorizationDelay)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
		
		/// <summary>
		/// Runs the external program on its own threads; Initialize wires its exit and output
		/// events, and the ConnectionBaud, DownloadBaud and PortNumber setters copy every change
		/// into it.
		/// </summary>
		private ConsoleThread consoleThread = new ConsoleThread();
		private Raven.XmlInstallList.InstallList installList = new Raven.XmlInstallList.InstallList();
		/// <summary>
		/// Starting true makes a new session count as unsaved; it drives the '*' in the caption,
		/// the File Save item and the prompt on closing.
		/// </summary>
		private bool isModified = true;
		private MruObject mru = null;
		/// <summary>
		/// Base for the caption, the saved file name Recent\{title}.RL.XML and the MRU name;
		/// SetTitle rebuilds it from the port number and, when asked, the product name.
		/// </summary>
		private string title = "COM 01";
		
		// port object
		private Port port = new Port();
		private string serialNumber = string.Empty;
		private string codefile = string.Empty;
		/// <summary>
		/// Filled from 'Authorization:' lines in the SerialNumber state or built from the dialog;
		/// when non-empty, AuthorizationDelay_Elapsed passes it to the Authorize state instead of
		/// asking the user.
		/// </summary>
		private string authorizationCode = string.Empty;
		/// <summary>
		/// Last index handled by ProductCombo_SelectedIndexChanged; starting at -1 means the first
		/// selection SetProduct makes is processed.
		/// </summary>
		private int previousProduct = -1;
      /// <summary>
      /// Set by OnExit when the receiver reports passthrough; ApplicationThreadExitTimer_Tick waits
      /// while it is set and clears it when it starts the engine install.
      /// </summary>
      private bool timerStartP300Install = false;
      private int timerStartP300InstallCountdown = 1;
      /// <summary>
      /// Stops AuthorizationDelay_Elapsed from running a second time while a first run is still
      /// inside it; read and written under lock(this).
      /// </summary>
      private bool AuthorizationDelayFlag = false;

      /// <summary>
      /// Maximum from the last 'Progress Bar Max:' line, used to turn update values into a
      /// percentage; starting at 1 keeps the division defined before any maximum arrives.
      /// </summary>
      private static int maxProgressValue = 1;

      #region Port Settings

      /// <summary>
      /// Holds the three serial settings; the form's public properties wrap it so each change also
      /// reaches the status bar and the console thread.
      /// </summary>
      private sealed class Port
      {
         public int ConnectionBaud = 9600;
         public int DownloadBaud = 115200;
         public int PortNumber = 1;
      }

      #endregion
      
      #region Delegates

		// Define a delegate that takes a string for the text to put in the
		// RichTextBox
		private delegate void UpdateTextWindow(string text);
		
		#endregion

		#region Constructors

		/// <summary>
		/// The install list comes from the list name held on the parent, SetProduct fills the combo
		/// and selects the first product, and the caption carries no product name.
		/// </summary>
		public MainForm(Form mdiParent)
		{
			MdiParent = mdiParent;
			
			Initialize();
			
			installList.Load(MDIForm.ListName);
			
			SetProduct();
				
			// indicate this is a new, unmodified session
			isModified = true;
			SetTitle(false);
		}

		/// <summary>
		/// Initialize must come first, because Open writes through the property setters, which
		/// touch the status bar panels and the console thread.
		/// </summary>
		public MainForm(string fileName, Form mdiParent)
		{
			MdiParent = mdiParent;
			
			Initialize();
			
			Open(fileName);
		}
		#endregion Constructors


		#region Public Functions
		
		/// <summary>
		/// Reads the elements FileSave writes: Port, ConnectionBaud and DownloadBaud go through the
		/// setters, an InstallList element is handed to the install list, and any other element is
		/// skipped. When the file is missing, only the caption is refreshed, and the defaults and
		/// modified flag stay as they are.
		/// </summary>
		public void Open(string fileName)
		{
         if (File.Exists(fileName) == true)
         {
				// use the magic xml reader
				XmlTextReader reader = new XmlTextReader(fileName);
				// With no resolver, external DTDs and entities are not fetched while reading.
				reader.XmlResolver = null;
				try
				{
				while(reader.Read() == true)
				{
					if(reader.NodeType == XmlNodeType.Element)
					{
						switch (reader.Name)
						{
							case "Port":
							{
								try
								{
									// A value that does not parse as an int is ignored and the
									// current setting kept; the two baud cases below work the same
									// way.
									PortNumber = int.Parse(reader.ReadString()); 
								}
								catch
								{
								}
								break;
							}
							case "ConnectionBaud":
							{
								try
								{
									ConnectionBaud = int.Parse(reader.ReadString()); 
								}
								catch
								{
								}
								break;
							}
							case "DownloadBaud":
							{
								try
								{
									DownloadBaud = int.Parse(reader.ReadString()); 
								}
								catch
								{
								}
								break;
							}
							case "InstallList":
							{
								installList.Load(reader);
								break;
							}
						}
					}
				}
				}
				finally
				{
					// The finally block releases the file even when the install list throws while
					// reading.
					reader.Close();
				}
				
				// SetProduct's selection fires ProductCombo_SelectedIndexChanged, which can set
				// isModified, so the flag is cleared afterwards for an opened file to show no '*'.
				SetProduct();
				isModified = false;
				SetTitle(false);
         }
         else
         {
            SetTitle(false);
         }
		}


		/// <summary>
		/// One assignment updates three places: the holder, the status text such as 'Connection:
		/// 9600', and the console thread.
		/// </summary>
		public int ConnectionBaud
		{
			get
			{
				return port.ConnectionBaud;
			}
			set
			{
				port.ConnectionBaud = value;
				ConnectionBaudPanel.Text = string.Format("Connection: {0}", value);
				consoleThread.ConnectionBaud = value;

			}
		}

		public int DownloadBaud
		{
			get
			{
				return port.DownloadBaud;
			}
			set
			{
				port.DownloadBaud = value;
				DownloadBaudPanel.Text = string.Format("Download: {0}", value);
				consoleThread.DownloadBaud = value;
			}
		}

		/// <summary>
		/// Created on first read with the current title and Auto Reload state but no file name,
		/// which only FileSave supplies; assigning a non-null object copies its auto-reload choice
		/// onto the menu.
		/// </summary>
		public MruObject Mru
		{
			get
			{
				if(mru == null)
				{
					// create new mru
					mru = new MruObject();
					mru.Name = title;
					mru.IsAutoReload = OptionsReloadMenu.Checked;
				}
				return mru;
			}
			set
			{
				mru = value;
				if(value != null)
				{
					OptionsReloadMenu.Checked = mru.IsAutoReload;
				}
			}
		}

	
		/// <summary>
		/// Only the holder and console thread change here; the caption shows the old port until the
		/// next SetTitle call.
		/// </summary>
		public int PortNumber
		{
			get
			{
				return port.PortNumber;
			}
			set
			{
				port.PortNumber = value;
				consoleThread.PortNumber = value;
			}
		}
		#endregion Public Functions


		#region Event Handlers

		/// <summary>
		/// Restores only the Abort and Install buttons; ToggleButtons(false) is what also
		/// re-enables the menus and product buttons.
		/// </summary>
		private void AbortButton_Click(object sender, System.EventArgs e)
		{
			if(consoleThread.IsRunning)
			{
				consoleThread.Stop();
				
				// add a message to the text block
				OnMessage("USER ABORTED");
			}
			
			AbortButton.Enabled = false;
			InstallButton.Enabled = true;
		}
	
		/// <summary>
		/// A second delivery returns at once while the first is still inside, for example while the
		/// modal dialog below pumps messages. With a code already read from the console output it
		/// starts the Authorize state. Otherwise the user is asked, and cancelling runs OnExit with
		/// code 0, which now takes its normal path because the status text reads Authorization.
		/// </summary>
		private void AuthorizationDelay_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			lock(this)
			{
				if(AuthorizationDelayFlag)
				{
					return;
				}
				AuthorizationDelayFlag = true; 
			}
			
			AuthorizationDelay.Stop();

			// Put some line breaks into the text window
			MessageEdit.Invoke(new UpdateTextWindow(AppendToRichTextWindow), new object[] { "\n" });
			
			if(authorizationCode.Length > 0)
			{
				consoleThread.Authorization = authorizationCode;
				consoleThread.Start(ConsoleThread.States.Authorize);
			}
			else
			{
				FormAuthorization formAuthorization = new FormAuthorization();
				if(formAuthorization.ShowDialog() == DialogResult.OK)
				{
				}
				else
				{
					OnExit(0);
				}
			}
			lock(this)
			{
				AuthorizationDelayFlag = false; 
			}			
		}

      private void FileCloseMenu_Click(object sender, System.EventArgs e)
      {
         Close();
      }
      
      /// <summary>
      /// Save is offered only with unsaved changes and Save Log only when the pane holds text; the
      /// parent then updates its own merged File items.
      /// </summary>
      private void FileMenu_Popup(object sender, System.EventArgs e)
      {
         FileSaveMenu.Enabled = isModified;
         FileSaveLogMenu.Enabled = MessageEdit.TextLength > 0;
		   ((MDIForm)MdiParent).FileMenu_Popup(sender, e);
      }
      
      /// <summary>
      /// Writes a Configuration element with Port, ConnectionBaud, DownloadBaud and the install
      /// list, the names Open reads back. The caption is then rebuilt with the product name, and a
      /// new MRU entry is made when none exists or its name differs from the new title.
      /// </summary>
      private void FileSave(string fileName)
      {
         // create xml document, use the normal dom thingy
         XmlTextWriter writer = new XmlTextWriter(fileName, Encoding.UTF8);
         writer.Formatting = Formatting.Indented;
         
         writer.WriteStartDocument();
         writer.WriteStartElement("Configuration");
         {
            writer.WriteElementString("Port", PortNumber.ToString());
            writer.WriteElementString("ConnectionBaud", ConnectionBaud.ToString());
            writer.WriteElementString("DownloadBaud", DownloadBaud.ToString());
            installList.Save(writer);
         }
         writer.WriteEndElement();
         writer.Close();
         
         isModified = false;
         SetTitle(true);
         
         // create mru
         if(mru == null || mru.Name != title)
         {
            mru = new MruObject();
            mru.FileName = fileName;
            mru.IsAutoReload = OptionsReloadMenu.Checked;
            mru.Name = title;
         }
         
         // add mru to main
         MDIForm.AddMru(mru);
      }

		private void FileSaveMenu_Click(object sender, System.EventArgs e)
		{
			// Saves go to a Recent folder beside the assembly, created on first use; a title of
			// 'COM 03 - X' gives Recent\COM 03 - X.RL.XML.
			string directory = string.Format("{0}\\Recent", MDIForm.AssemblyDirectory);
			if(!Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
			
			string path = string.Format("{0}\\{1}.RL.XML", directory, title);

         FileSave(path);
		}

		private void FileSaveLogMenu_Click(object sender, System.EventArgs e)
		{	
			// setup dialog
			SaveLogDialog.FileName = string.Format("{0}.TXT", title);
			
			if (SaveLogDialog.ShowDialog() == DialogResult.OK)
			{
				// Saved as plain text, so any formatting in the pane is dropped.
				MessageEdit.SaveFile(SaveLogDialog.FileName, RichTextBoxStreamType.PlainText);
			}
			
		}
		#endregion Event Handlers

		/// <summary>
		/// Must run before any property setter, because the setters write to status bar panels that
		/// InitializeComponent creates.
		/// </summary>
		private void Initialize()
		{
			// do windows gui stuff
			InitializeComponent();
		
			// wire windows messages to exit routine; they come on the console thread's own threads,
			// and the controls are touched on this form's thread only
			consoleThread.ExitEvent += delegate(int exitResult) { Invoke(new ConsoleThread.ExitDelegate(OnExit), new object[] { exitResult }); };
			consoleThread.StdOutThread.MessageEvent += delegate(string message) { Invoke(new StreamThread.MessageDelegate(OnMessage), new object[] { message }); };
			consoleThread.StdErrThread.MessageEvent += delegate(string message) { Invoke(new StreamThread.MessageDelegate(OnError), new object[] { message }); };
			
			// setup stuff
			ConnectionBaud = port.ConnectionBaud;
			DownloadBaud = port.DownloadBaud;
			
			SaveLogDialog.InitialDirectory = MDIForm.AssemblyDirectory + "\\Logs\\";
			
			if(!Directory.Exists(SaveLogDialog.InitialDirectory))
			{
				Directory.CreateDirectory(SaveLogDialog.InitialDirectory);
			}
		}


		/// <summary>
		/// Saves the session to its Recent file and gives the console thread that path, so the run
		/// reads the same list. A case-sensitive compare of the application name with the fixed
		/// executable name chooses between the Install state and the passthrough state.
		/// </summary>
		private void InstallButton_Click(object sender, System.EventArgs e)
		{
			if(installList.ApplicationName.Length > 0)
			{
				// File.Exists resolves a relative application name against the current directory,
				// so it is set to the startup folder first; the other launch handlers do the same.
				Directory.SetCurrentDirectory(Application.StartupPath);

				if(File.Exists(installList.ApplicationName) == false)
				{
					MessageBox.Show(
										 string.Format("Application {0} could not be found.", installList.ApplicationName),
												"Application Not Found",
												MessageBoxButtons.OK,
												MessageBoxIcon.Error);
				}
				else
				{
					// clear the message window
					MessageEdit.Invoke(new UpdateTextWindow(ClearRichTextWindow), new object[] { ("")});
					
					// setup ui
					ToggleButtons(true);
					StatusPanel.Text = "Install";
					
					// syncronize thread with GUI changes
					consoleThread.ApplicationName = installList.ApplicationName;
					FileSaveMenu_Click(sender, e);
					consoleThread.InstallListName = string.Format("{0}\\Recent\\{1}.RL.XML", MDIForm.AssemblyDirectory, title);
					
					MessageEdit.Invoke(new UpdateTextWindow(FocusRichTextWindow), new object[] { ("")});
				
					if (String.Compare(installList.ApplicationName, "TortaDex.exe") != 0)
                    				consoleThread.Start(ConsoleThread.States.Install);
               				else
               					consoleThread.Start(ConsoleThread.States.RunTortaDexPassthru);              
               }
           }
      }

		/// <summary>
		/// Cancel keeps the window open, Yes saves to the Recent folder and No closes without
		/// saving; the auto-reload choice is then copied into any existing MRU entry.
		/// </summary>
		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// check if changes have been made.
			if(isModified)
			{
				switch(	MessageBox.Show(this,
					"This session contains modified details.\nWould you like to save the information in the Recent folder?", 
					string.Format("Save {0}?", title),
					MessageBoxButtons.YesNoCancel,
					MessageBoxIcon.Question) )
				{
					case DialogResult.Cancel:
					{
						e.Cancel = true;
						return;
					}
					case DialogResult.Yes:
					{
						FileSaveMenu_Click(sender, e);
						break;
					}
				}
			}
			
			// callabort purely for thread safety, if thread aborts itself,
			// then this may not be called.
			consoleThread.Abort();

			if(mru != null)
			{
				mru.IsAutoReload = OptionsReloadMenu.Checked;
			}
		}

		private void MessageEdit_TextChanged(object sender, System.EventArgs e)
		{
			// Make sure the TextBox is scrolled to the end when we are
			// appending text.
			MessageEdit.Invoke(new UpdateTextWindow(ScrollRichTextWindow), new object[] { ("")});
		}

		/// <summary>
		/// Handles stderr lines. 'Progress Bar Max:' resets the bar and stores the maximum;
		/// 'Progress Bar Update:' moves the bar and appends a percentage line. With a maximum of
		/// 200, an update of 50 writes 'Download 25.00% complete'. Numbers are read from a fixed
		/// offset after each prefix, and lines that fail to parse or fall outside the bar's range
		/// are dropped.
		/// </summary>
		private void OnError(string message)
		{
			// checks
			if(message == null || message.Length < 1) return;
			
         if(message.IndexOf("Progress Bar Max:") == 0)
         {
            // set the bounds of the progress bar.
            try
            {
               ProgressBar.Value = 0;
               ProgressBar.Maximum = maxProgressValue = int.Parse(message.Substring(19));
               ProgressBar.Invalidate();
            }
            catch
            {
               // ignore invalid messages
            }
         }
         else if(message.IndexOf("Progress Bar Update:") == 0)
         {
            // set the bounds of the progress bar.
            try
            {
		      ProgressBar.Value = int.Parse(message.Substring(22));
               ProgressBar.Invalidate();
               string messageStr = string.Format("Download {0:N}% complete \n", (double.Parse(message.Substring(22))/maxProgressValue)* 100);
				 MessageEdit.Invoke(new UpdateTextWindow(AppendToRichTextWindow), new object[] { messageStr });
            }
            catch
            {
            }
         }
         else
         {
            string messageStr = string.Format("{0}\n", message);
            MessageEdit.Invoke(new UpdateTextWindow(AppendToRichTextWindow), new object[] { messageStr });
         }
      }
      
		// action
		private void OnExit(int exitResult)
		{
			// After the serial-number step, control moves on to authorization through the delay
			// timer. Otherwise the controls are restored, the product matching the parent's
			// receiver type is selected, and a zero exit code counts as success and any other as
			// failure. The matching system sound plays and the window comes to the front.
			if ( StatusPanel.Text == "Serial Number")
			{
				StatusPanel.Text = "Authorization";
				AuthorizationDelay.Start();
			}
			else
			{			
				ToggleButtons(false);
				MDIForm mdiForm = MdiParent as MDIForm;
	
				int productIndex = -1;
				if (mdiForm != null)
				{
               // FindString picks the first item that begins with the given text, ignoring case,
               // so a name also matches longer names that start with it and list order decides
               // which item wins.
               if (mdiForm.ReceiverType != RT.RECEIVER_NOT_DETECTED)
               {
                  ToolsAuthorizationMenu.Enabled = true;
                  ProductCombo.Visible = true;
                  switch (mdiForm.ReceiverType)
                  {
                     // No product is chosen for this type, so productIndex stays -1 and the
                     // selection and Install button are left as they were.
                     case RT.RECEIVER_P300A_OEM4:
                     {
                     }
                     break;
                     
                     case RT.RECEIVER_P300A_OEMV:
                     {
                        productIndex = ProductCombo.FindString("Phoenix 300A");
                        InstallButton.Text = "Install";
                        btnUpdatePhoenixFirmware.Visible = false;
                     }
                     break;
                     
                     case RT.RECEIVER_P300B:
                     {
                        productIndex = ProductCombo.FindString("Phoenix 300B");
                        InstallButton.Text = "Update GPS Firmware";
                        btnUpdatePhoenixFirmware.Visible = true;
                     }
                     break;
                     
                     case RT.RECEIVER_P200N:
                     {
                        productIndex = ProductCombo.FindString("Phoenix 200N");
                        InstallButton.Text = "Update GPS Firmware";
                        btnUpdatePhoenixFirmware.Visible = true;
                     }
                     break;
                     
                     case RT.RECEIVER_P200NOEMSTAR:
                     {
                        productIndex = ProductCombo.FindString("Phoenix 200N_OEMSTAR");
                        InstallButton.Text = "Update GPS Firmware";
                        btnUpdatePhoenixFirmware.Visible = true;
                     }
                     break;

                     case RT.RECEIVER_P300USB:
                     {
                        productIndex = ProductCombo.FindString("Phoenix 300USB");
                        InstallButton.Text = "Update GPS Firmware";
                        btnUpdatePhoenixFirmware.Visible = true;
                     }
                     break;

                  }
                  
                  if(productIndex != -1)
                  {
                     // Setting the index fires ProductCombo_SelectedIndexChanged, which enables
                     // only the matching product in the install list.
                     ProductCombo.SelectedIndex = productIndex;
                     InstallButton.Enabled = true; 
                  }
               }
               else
               {
                  ToolsAuthorizationMenu.Enabled = false;
                           
                  InstallButton.Enabled = false;
                  ProductCombo.Visible = false;
                  InstallButton.Text = "Install";
               }
				
               // Start the download to the P300 engine if it is present 
               if(mdiForm.ReceiverStatus == RS.RECEIVER_IN_PASSTHRU)
               {
               	// Select the engine for the detected receiver
               	switch(mdiForm.ReceiverType)
               	{
                     // A receiver left in passthrough gets the engine entry for its type; any
                     // other type falls back to the same entry as this case.
                     case RT.RECEIVER_P300B:
	                  {
                        ProductCombo.SelectedIndex = ProductCombo.FindString("Phoenix 300B Engine");
	                  }
	                  break;
	                  
	  					 case RT.RECEIVER_P200N:
                     {
	                  	ProductCombo.SelectedIndex = ProductCombo.FindString("Phoenix 200N Engine");
	                  }
	                  break;
									  
	  					 case RT.RECEIVER_P200NOEMSTAR:
                     {
	                  	ProductCombo.SelectedIndex = ProductCombo.FindString("Phoenix 200N_OEMSTAR Engine");
	                  }
	                  break;

					 case RT.RECEIVER_P300USB:
	                  {
                        ProductCombo.SelectedIndex = ProductCombo.FindString("Phoenix 300USB Engine");
	                  }
	                  break;
	                  
	  					 default:
	                        ProductCombo.SelectedIndex = ProductCombo.FindString("Phoenix 300B Engine");
	                  break;                  
		            		
               	}
               	
               	// Clearing the status keeps a later exit from chaining the engine install again;
               	// the timer starts it a few seconds later while the run state holds the buttons.
               	mdiForm.ReceiverStatus = RS.RECEIVER_NOT_DETECTED;
               	
               	// Delay before starting the install
               	timerStartP300Install = true;
               	
               	// keep the buttons in the run state until the install starts
					ToggleButtons(true);               
               }
				}
				
				// Only a successful run resets the bar; after a failure it keeps its last
				// position.
				if (exitResult == 0)
				{
					ProgressBar.Value = 0;
					MessageEdit.Invoke(new UpdateTextWindow(AppendToRichTextWindow), new object[] { "Application completed successfully!\n" });
				}
				else
				{
					MessageEdit.Invoke(new UpdateTextWindow(AppendToRichTextWindow), new object[] { "The application failed.\n" });
				}
				
				SetTitle(true);
				
				if(exitResult == 0)
				{
				   Sound.PlayEvent("SystemExclamation");
				}
				else
				{
			   	   Sound.PlayEvent("SystemHand");
				}
				this.BringToFront();
			}
		}

		// logic
		private void OnMessage(string message)
		{
			// checks
			if(message == null || message.Length < 1 || message.IndexOf("Message Clear") == 0)
				return;

			// Handles stdout lines. 'Message:' and 'Error:' lines are shown with a fixed-length
			// prefix cut off and are not parsed further; any other line is shown whole and then
			// scanned by the pattern for the thread's current state.
			if(message.IndexOf("Message:") == 0)
			{
				string messageStr = string.Format("{0}\n", message.Substring(10));
				MessageEdit.Invoke(new UpdateTextWindow(AppendToRichTextWindow), new object[] { messageStr });
			}
			else if(message.IndexOf("Error:") == 0)
			{
				string messageStr = string.Format("{0}\n", message.Substring(8));
				MessageEdit.Invoke(new UpdateTextWindow(AppendToRichTextWindow), new object[] { messageStr });
			}
			else
			{
			string messageStr2 = string.Format("{0}\n", message);
			MessageEdit.Invoke(new UpdateTextWindow(AppendToRichTextWindow), new object[] { messageStr2 });

			// In Autobaud, 'Connection Baud: 57600' sets ConnectionBaud to 57600; Autodetect also
			// accepts 'Port:' lines. A changed value marks the session modified, and an equal one
			// leaves the flag as it was.
			switch(consoleThread.State)
			{
			case ConsoleThread.States.Autobaud:
				{
	
               Regex rex = new Regex(@"^(?<cb>Connection Baud:)\s*(?<value>\d*)");
               Match match = rex.Match(message);
					if( match.Groups["value"].Success && match.Groups["cb"].Success)
					{
						int value = int.Parse(match.Groups["value"].Value);
						isModified |= ConnectionBaud != value;
						ConnectionBaud = value;
					}
					break;
				}
			case ConsoleThread.States.Autodetect:
				{
	
               Regex rex = new Regex(@"^((?<port>Port:)|(?<cb>Connection Baud:))\s*(?<value>\d*)");
               Match match = rex.Match(message);
					if( match.Groups["value"].Success)
					{
						if( match.Groups["port"].Success)
						{
							int value = int.Parse(match.Groups["value"].Value);
							isModified |= PortNumber != value;
							PortNumber = value;
						}
						else if( match.Groups["cb"].Success)
						{
							int value = int.Parse(match.Groups["value"].Value);
							isModified |= ConnectionBaud != value;
							ConnectionBaud = value;
						}
					}
					break;
				}
			case ConsoleThread.States.SerialNumber:
				{
					// The value takes the rest of the line, so spaces inside a serial number or
					// code are kept; only the spaces after the label are skipped.
					Regex rex = new Regex(@"^((?<sn>Serial Number:)|(?<auth>Authorization:))\s*(?<value>.*)");
               Match match = rex.Match(message);
					if( match.Groups["value"].Success)
					{
						if( match.Groups["sn"].Success)
						{
							serialNumber = match.Groups["value"].Value;
						}
						else if( match.Groups["auth"].Success)
						{
							authorizationCode = match.Groups["value"].Value;
						}
					}
					break;
				}
			}
			}
			MessageEdit.Invalidate();
			MdiParent.Update();
		}

		
		/// <summary>
		/// Edits a clone, so cancelling leaves the live list untouched. On OK, a changed list name
		/// or contents replaces the list and stores the name in MDIForm.ListName, which new windows
		/// load from.
		/// </summary>
		private void OptionsInstallMenu_Click(object sender, System.EventArgs e)
		{
			// get the current configuration
			FormInstallList formInstallList = new FormInstallList();
			
			formInstallList.InstallListName = MDIForm.ListName;
			formInstallList.InstallList = (Raven.XmlInstallList.InstallList)installList.Clone();
			
			if(formInstallList.ShowDialog(this) == DialogResult.OK)
			{
				if(MDIForm.ListName != formInstallList.InstallListName |
					installList.CompareTo(formInstallList.InstallList) != 0)
				{
					isModified = true;
					MDIForm.ListName = formInstallList.InstallListName;
					
					installList = formInstallList.InstallList;
					
					SetTitle(true);
				}
			}
		}

		private void OptionsReloadMenu_Click(object sender, System.EventArgs e)
		{
			OptionsReloadMenu.Checked = !OptionsReloadMenu.Checked;
		}

		/// <summary>
		/// Same checks and run-state setup as Install, but nothing is saved; the Autobaud output
		/// updates ConnectionBaud through OnMessage.
		/// </summary>
		private void PortAutobaudMenu_Click(object sender, System.EventArgs e)
		{
			if(installList.ApplicationName.Length > 0)
			{
				Directory.SetCurrentDirectory(Application.StartupPath);

				if(File.Exists(installList.ApplicationName) == false)
				{
					MessageBox.Show(
						string.Format("Application {0} could not be found.", installList.ApplicationName),
						"Application Not Found",
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);
				}
				else
				{
					// clear the message window
					MessageEdit.Invoke(new UpdateTextWindow(ClearRichTextWindow), new object[] { ("")});
					
					// setup ui
					ToggleButtons(true);
					StatusPanel.Text = "Autobaud";
					
					// syncronize thread with GUI changes
					consoleThread.ApplicationName = installList.ApplicationName;
					
					consoleThread.Start(ConsoleThread.States.Autobaud);
				}
			}
		}
	
		/// <summary>
		/// Like Autobaud, except that Autodetect output can set both the port number and the
		/// connection baud.
		/// </summary>
		private void PortAutodetectMenu_Click(object sender, System.EventArgs e)
		{
			if(installList.ApplicationName.Length > 0)
			{
				Directory.SetCurrentDirectory(Application.StartupPath);

				if(File.Exists(installList.ApplicationName) == false)
				{
					MessageBox.Show(
						string.Format("Application {0} could not be found.", installList.ApplicationName),
 						"Application Not Found",
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);
				}
				else
				{
					// clear the message window
					MessageEdit.Invoke(new UpdateTextWindow(ClearRichTextWindow), new object[] { ("")});
					
					// setup ui
					ToggleButtons(true);
					StatusPanel.Text = "Autodetect";
					
					// syncronize thread with GUI changes
					consoleThread.ApplicationName = installList.ApplicationName;
					
					consoleThread.Start(ConsoleThread.States.Autodetect);
				}
			}
		}
		
		/// <summary>
		/// Only an OK with at least one changed value writes the settings back through the setters,
		/// marks the session modified and rebuilds the caption with the new port.
		/// </summary>
		private void SettingsComMenu_Click(object sender, System.EventArgs e)
		{
			// get the current configuration
			FormCom formCom = new FormCom();
			formCom.ConnectionBaud = ConnectionBaud;
			formCom.DownloadBaud = DownloadBaud;
			formCom.PortNumber = PortNumber;
			
			if(formCom.ShowDialog(this) == DialogResult.OK)
			{
				if(ConnectionBaud != formCom.ConnectionBaud ||
					DownloadBaud != formCom.DownloadBaud ||
					PortNumber != formCom.PortNumber)
				{
					isModified = true;
					ConnectionBaud = formCom.ConnectionBaud;
					DownloadBaud = formCom.DownloadBaud;
					PortNumber = formCom.PortNumber;
					
					SetTitle(true);
				}
			}
		}

		/// <summary>
		/// Enables every product whose name exactly equals the combo text, disables the rest, and
		/// shows each enabled product's description in the pane. Reselecting the last handled index
		/// does nothing.
		/// </summary>
		private void ProductCombo_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(ProductCombo.SelectedIndex == previousProduct)
			{
				return;
			}
			
			isModified = true;
			previousProduct = ProductCombo.SelectedIndex;
			
			int max = installList.GetProductCount();
			for(int i = 0; i < max; i++)
			{
				Raven.XmlInstallList.IProduct product = installList.GetProduct(i);
				
				if(product.Name == ProductCombo.Text)
				{
					product.Enabled = true;
					SetTitle(true);
					OnMessage(product.Description);
				}
				else
				{
					product.Enabled = false;
				}
			}
		}

		/// <summary>
		/// Only the product names are read from the shallow copies. Selecting the first item runs
		/// ProductCombo_SelectedIndexChanged unless index 0 was the last one handled.
		/// </summary>
		private void SetProduct()
		{
			ProductCombo.Items.Clear();
			Raven.XmlInstallList.IProduct[] items = installList.CloneProducts(Raven.XmlInstallList.CloneLevel.Shallow);
			foreach(Raven.XmlInstallList.IProduct item in items)
			{
				ProductCombo.Items.Add(item.Name);
			}
			ProductCombo.SelectedIndex = 0;
		}

		/// <summary>
		/// Port 1 gives 'COM 01'; with setProductName and a product name 'X' it gives 'COM 01 - X'.
		/// A '*' follows in the caption while isModified is set, but never in the title field.
		/// </summary>
		private void SetTitle(bool setProductName)
		{
			if(setProductName && installList.ProductName.Length > 0)
			{
				title = string.Format("COM {0:D2} - {1}", PortNumber, installList.ProductName);
			}
			else
			{
				title = string.Format("COM {0:D2}", PortNumber);
			}
			
			Text = string.Format("{0}{1}", title, isModified ? '*' : '\0');
		}

		/// <summary>
		/// Saves the session, then asks for the code in a dialog. For the two receiver types
		/// handled here, the code is wrapped in a type-specific command, written into a script
		/// file, and run through the fixed executable. Blanking the status text before starting
		/// makes OnExit take its normal path rather than the serial-number step.
		/// </summary>
		private void ToolsAuthorizationMenu_Click(object sender, System.EventArgs e)
		{
			if(installList.ApplicationName.Length > 0)
			{
				Directory.SetCurrentDirectory(Application.StartupPath);

				if(File.Exists(installList.ApplicationName) == false)
				{
					MessageBox.Show(
										 string.Format("Application {0} could not be found.", installList.ApplicationName),
												"Application Not Found",
												MessageBoxButtons.OK,
												MessageBoxIcon.Error);
				}
				else
				{
					// clear the message window
					MessageEdit.Invoke(new UpdateTextWindow(ClearRichTextWindow), new object[] { ("")});
					
					// setup ui
					ToggleButtons(true);
					StatusPanel.Text = "Serial Number";
					
					// syncronize thread with GUI changes
					consoleThread.ApplicationName = installList.ApplicationName;
					consoleThread.CodeFilename = codefile;
					
					// Cleared so a value from an earlier run cannot skip the prompt in
					// AuthorizationDelay_Elapsed.
					authorizationCode = string.Empty;
					serialNumber = string.Empty;
					
					FileSaveMenu_Click(sender, e);
					
					MessageEdit.Invoke(new UpdateTextWindow(FocusRichTextWindow), new object[] { "" });
	
					MDIForm mdiForm = MdiParent as MDIForm;

					// Present forms based upon the type of receiver.
					FormAuthorization formAuthorization = new FormAuthorization();

					if(formAuthorization.ShowDialog() == DialogResult.OK)
					{
						// this is success only
						if (mdiForm != null)
						{
							if(mdiForm.ReceiverType == RT.RECEIVER_P300A_OEMV)
							{								
								authorizationCode = string.Format("auth {0}", formAuthorization.AuthorizationCode);
							
								// Create a shell file for TortaDex
								TextWriter authorize = new StreamWriter("auth.txt");
                  				// auth.txt is a relative path, so it is written to the startup
                  				// folder set as current directory above, replacing any earlier
                  				// file.
                  				authorize.WriteLine("~CancelOnError");
                  				authorize.WriteLine("~AutoBaud");
                  				authorize.WriteLine(authorizationCode);
                  				authorize.Write("~delay 100");
                  				authorize.Close();
			
								StatusPanel.Text = "";
                  				consoleThread.ApplicationName = "TortaDex.exe";
								consoleThread.Start(ConsoleThread.States.AuthViaTortaDex);
							}
							else if(mdiForm.ReceiverType == RT.RECEIVER_P300B)
							{
								authorizationCode = string.Format("$PSLIS,RKC,GPS,{0}", formAuthorization.AuthorizationCode);
								
								// Create a shell file for TortaDex
								TextWriter authorize = new StreamWriter("auth.txt");
                  				authorize.WriteLine("~CancelOnError");
                  				authorize.WriteLine("~AutoBaud");
                  				authorize.WriteLine(authorizationCode);
                  				authorize.Write("~delay 100");
                  				authorize.Close();

								StatusPanel.Text = "";
                  				consoleThread.ApplicationName = "TortaDex.exe";
								consoleThread.Start(ConsoleThread.States.AuthViaTortaDex);
							
							}
						}
					}
					else
					{ 
						// User hit cancel
					}
					
					// Nothing was started for a cancel or another receiver type: leave the run state
					if(!consoleThread.IsRunning)
					{
						StatusPanel.Text = "";
						ToggleButtons(false);
					}
					
					formAuthorization = null;
					mdiForm = null;
				}
			}
		}

		/// <summary>
		/// The path picked in the file dialog goes to the DownloadFile state after the session is
		/// saved; cancelling the dialog changes nothing, not even the buttons.
		/// </summary>
		private void ToolsDownloadMenu_Click(object sender, System.EventArgs e)
		{
			if(installList.ApplicationName.Length > 0)
			{
				Directory.SetCurrentDirectory(Application.StartupPath);

				if(File.Exists(installList.ApplicationName) == false)
				{
					MessageBox.Show(
										 string.Format("Application {0} could not be found.", installList.ApplicationName),
												"Application Not Found",
												MessageBoxButtons.OK,
												MessageBoxIcon.Error);
				}
				else
				{					
					if(OpenFileDialog.ShowDialog() == DialogResult.OK)
					{
						// clear the message window
						MessageEdit.Invoke(new UpdateTextWindow(ClearRichTextWindow), new object[] { ("")});
						
						// setup ui
						ToggleButtons(true);
						StatusPanel.Text = "Download";
						
						// syncronize thread with GUI changes
						consoleThread.ApplicationName = installList.ApplicationName;
						FileSaveMenu_Click(sender, e);
						
						consoleThread.DownloadFilename = OpenFileDialog.FileName;

						MessageEdit.Invoke(new UpdateTextWindow(FocusRichTextWindow), new object[] { ("")});
						consoleThread.Start(ConsoleThread.States.DownloadFile);
					}
				}
			}
		}

		/// <summary>
		/// Abort is enabled only during a run, while Install, the Port, Options and Tools menus and
		/// the two product buttons take the opposite state; the File menu stays available either
		/// way.
		/// </summary>
		private void ToggleButtons(bool isRunState)
		{
			bool notIsRunState = !isRunState;
		
			AbortButton.Enabled = isRunState;
			InstallButton.Enabled = notIsRunState;
			PortMenu.Enabled = notIsRunState;
			OptionsMenu.Enabled = notIsRunState;			
			ToolsMenu.Enabled = notIsRunState;
         DetectReceiverType.Enabled = notIsRunState;
         btnUpdatePhoenixFirmware.Enabled = notIsRunState;
		}
      
      #region Text Window Helpers
      /// <summary>
      /// Each helper takes a string only to fit the UpdateTextWindow delegate used with Invoke;
      /// only this one uses it.
      /// </summary>
      private void AppendToRichTextWindow(string text)
      {
         MessageEdit.AppendText(text);
      }

      /// <summary>
      /// Gives the pane focus, then puts the caret after the last character and scrolls to it.
      /// </summary>
      private void ScrollRichTextWindow(string text)
      {
		 MessageEdit.Focus();
         MessageEdit.Select(MessageEdit.Text.Length, 0);
         MessageEdit.ScrollToCaret();
      }

      private void ClearRichTextWindow(string text)
      {
         MessageEdit.Clear();
      }

      private void FocusRichTextWindow(string text)
      {
         MessageEdit.Focus();
      }

      #endregion

      /// <summary>
      /// Starts receiver detection through the fixed executable without checking the install list;
      /// on exit, OnExit reads the parent's receiver type to set up the combo and buttons.
      /// </summary>
      private void DetectReceiverType_Click(object sender, System.EventArgs e)
      {
      	// setup ui
      	ToggleButtons(true);
      	
      	// syncronize thread with GUI changes
		consoleThread.ApplicationName = "TortaDex.exe";
		consoleThread.Start(ConsoleThread.States.DetectViaTortaDex);
      }

      private void ToolsMenu_Click(object sender, System.EventArgs e)
      {
      
      }

      /// <summary>
      /// With no receiver detected on the parent, authorization, product selection, the front-panel
      /// update and Install stay unavailable until OnExit sees a detected type.
      /// </summary>
      private void MainForm_Load(object sender, System.EventArgs e)
      {
         MDIForm mdiForm = MdiParent as MDIForm;
         if (mdiForm != null)
         {
            if (mdiForm.ReceiverType == RT.RECEIVER_NOT_DETECTED)
            {
               ToolsAuthorizationMenu.Enabled = false;                      
               ProductCombo.Visible = false;
               btnUpdatePhoenixFirmware.Visible = false;
               InstallButton.Enabled = false;
               SetTitle(false);
            }
         }
      }

      /// <summary>
      /// The receiver type picks one of two front-panel update states; without an MDIForm parent
      /// nothing starts and the buttons are left alone.
      /// </summary>
      private void btnUpdatePhoenixFirmware_Click(object sender, System.EventArgs e)
      {
         MDIForm mdiForm = MdiParent as MDIForm;
         if (mdiForm != null)
         {
               // setup ui
               ToggleButtons(true);

               // syncronize thread with GUI changes
               consoleThread.ApplicationName = "TortaDex.exe";
               
               if (mdiForm.ReceiverType == RT.RECEIVER_P300USB)
               {
                  consoleThread.Start(ConsoleThread.States.InstallNewViaTortaDex);
               }
               else
               {
                  consoleThread.Start(ConsoleThread.States.InstallViaTortaDex);
               }
         }
      }

      /// <summary>
      /// While the flag is set, each tick lowers a positive countdown by one. At zero, the tick
      /// redoes the product selection of ProductCombo_SelectedIndexChanged, saves the session,
      /// points the console thread at the saved list and starts the engine install. From the
      /// starting countdown of 1, that happens on the second tick after OnExit sets the flag, three
      /// to six seconds later.
      /// </summary>
      private void ApplicationThreadExitTimer_Tick(object sender, System.EventArgs e)
      {
         if(timerStartP300Install == true)
         {
         	lock(this)
         	{
         	   if(timerStartP300InstallCountdown > 0)
         	      timerStartP300InstallCountdown--;
         	   else
         	   
               {
               	  ToggleButtons(true);

					int max = installList.GetProductCount();
					for(int i = 0; i < max; i++)
					{
						Raven.XmlInstallList.IProduct product = installList.GetProduct(i);
						
						if(product.Name == ProductCombo.Text)
						{
							product.Enabled = true;
							SetTitle(true);
							OnMessage(product.Description);
						}
						else
						{
							product.Enabled = false;
						}
					}

                  // syncronize thread with GUI changes
                  consoleThread.ApplicationName = installList.ApplicationName;
                  FileSaveMenu_Click(sender, e);
                  consoleThread.InstallListName = string.Format("{0}\\Recent\\{1}.RL.XML", MDIForm.AssemblyDirectory, title);
                  
                  MessageEdit.Invoke(new UpdateTextWindow(FocusRichTextWindow), new object[] { ("")});
              
                  consoleThread.Start(ConsoleThread.States.P300BInstall);
                  timerStartP300Install = false;
               }
            }
         }
      }
	}
}
