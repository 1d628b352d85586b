/*
 * Implements the MDI main window that hosts list child windows and keeps the recently used list
 * and list name across runs. The static constructor finds the executable's folder and parses
 * Config.xml into static state with a forward-only state machine. Every instance constructor then
 * builds the Recent submenu from that state. AddMru and the File menu handlers keep the static
 * mruList and the Recent submenu in the same order, and a position in one stands for the same
 * entry in the other. Closing the window writes the state back in the same element order the
 * loader expects. WndProc passes every window message to HandleMessage, which records the receiver
 * type and status.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Windows.Forms;
using System.Diagnostics;
using System;
using System.Collections;

namespace Raven.DorsaTro
{
    internal class MDIForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MainMenu mainMenu;
        private System.Windows.Forms.MenuItem FileMenu;
        private System.Windows.Forms.MenuItem FileExitMenu;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem FileNewMenu;
        private System.Windows.Forms.MenuItem WindowMenu;
        private System.Windows.Forms.MenuItem WindowCascadeMenu;
        private System.Windows.Forms.MenuItem WindowHorizontalMenu;
        private System.Windows.Forms.MenuItem WindowVerticalMenu;
        private System.Windows.Forms.MenuItem WindowArrangeMenu;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.MenuItem WindowCloseMenu;
        private System.Windows.Forms.MenuItem FileOpenMenu;
        private System.Windows.Forms.OpenFileDialog OpenDialog;
        private System.Windows.Forms.MenuItem FileRecentMenu;
        private System.Windows.Forms.MenuItem HelpMenu;
        private System.Windows.Forms.MenuItem HelpAboutMenu;
        private System.Windows.Forms.MenuItem HelpContentsMenu;
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Set by SetDirectory. It stays empty when the assembly path has no directory separator,
        /// and it is the base for the config file, the open dialog folder and the help pages.
        /// </summary>
        private static string assemblyDirectory = string.Empty;
        private static readonly string configName = string.Empty;
        private static string listName = string.Empty;

        /// <summary>
        /// Points to the most recently constructed instance. The static AddMru reaches the Recent
        /// submenu through it, so an MDIForm must exist before AddMru is called.
        /// </summary>
        private static MDIForm self = null;
        /// <summary>
        /// Holds entries most recent first. Entry i matches item i of FileRecentMenu, and AddMru
        /// and FileRecent_Click depend on that match.
        /// </summary>
        private static ArrayList mruList = new ArrayList();
        /// <summary>
        /// Starts at 16. A max attribute in the config can change it, but always within 4 to 16.
        /// </summary>
        private static int mruMax = 16;

        /// <summary>
        /// Stays at the not-detected values until HandleMessage receives a matching message.
        /// </summary>
        public RT receiverType = RT.RECEIVER_NOT_DETECTED;
        public RS receiverStatus = RS.RECEIVER_NOT_DETECTED;

        //-----------------------------------------------------------------------
        // Required designer constructor
        //-----------------------------------------------------------------------

        public MDIForm()
        {
            MDIForm.self = this;

            this.InitializeComponent();
            // The open dialog starts in the Recent subfolder next to the executable.
            this.OpenDialog.InitialDirectory = string.Format("{0}\\Recent",MDIForm.assemblyDirectory);

            // Walks the list from the end because SetMruMenu inserts at position 0. For a list [A,
            // B, C] the inserts run C, B, A, and the menu reads A, B, C to match the list.
            for ( int i = MDIForm.mruList.Count - 1; i >= 0; i-- )
            {
                MruObject mru = (MruObject)MDIForm.mruList[i];
                this.SetMruMenu(mru);
            }
        }

        [STAThread]
        static void Main()
        {
            Application.Run(new MDIForm());
        }

        //-----------------------------------------------------------------------
        // Static constructor
        //-----------------------------------------------------------------------
        static MDIForm()
        {
            // set the assembly directory
            MDIForm.SetDirectory();

            // this is the default configuration filename
            MDIForm.configName = string.Format("{0}\\Config.xml",MDIForm.assemblyDirectory);
            // Capacity only preallocates space. The real limit comes from the removals when
            // entries are added.
            MDIForm.mruList.Capacity = MDIForm.mruMax;

            // if there is a configuration file to load...
            if ( File.Exists(MDIForm.configName) )
            {
                // get a reader
                XmlTextReader reader = new XmlTextReader(MDIForm.configName);
                // With no resolver, the reader does not fetch external resources named in the
                // file.
                reader.XmlResolver = null;
                // The state machine only moves forward through ListName, then MRUList, then
                // repeated File, Name, optional AutoReload and Location groups. Any element that
                // arrives out of that order is ignored.
                LoadState state = LoadState.Seeking;
                MruObject mru = null;

                // loop until the end of the file is encountered
                try
                {
                while ( reader.Read() )
                {
                    // the start of a valid element?
                    if ( reader.NodeType == XmlNodeType.Element )
                    {
                        switch ( state )
                        {
                            // check for the start of a ListName element
                            case LoadState.Seeking:
                                if ( reader.Name == "ListName" )
                                {
                                    state = LoadState.ListName;
                                    MDIForm.listName = reader.ReadString();
                                }
                                break;

                            // check for the start of an MRU element
                            case LoadState.ListName:
                                if ( reader.Name == "MRUList" )
                                {
                                    state = LoadState.MruList;
                                    // A missing or unparsable attribute leaves the current value,
                                    // then it is clamped. A max of "20" becomes 16, "2" becomes 4
                                    // and "10" stays 10.
                                    try {MDIForm.mruMax = int.Parse(reader.GetAttribute("max"));}
                                    catch {}
                                    if ( MDIForm.mruMax > 16 )
                                        MDIForm.mruMax = 16;
                                    else if ( MDIForm.mruMax < 4 )
                                        MDIForm.mruMax = 4;
                                }
                                break;

                            // check for the start of an File element
                            case LoadState.MruList:
                                if ( reader.Name == "File" )
                                {
                                    // Each File element starts a new entry, which is only added to
                                    // the list once its Location is read.
                                    mru = new MruObject();
                                    state = LoadState.MruFile;
                                }
                                break;

                            // check for the start of an Name element
                            case LoadState.MruFile:
                                if ( reader.Name == "Name" )
                                {
                                    mru.Name = reader.ReadString();
                                    state = LoadState.MruName;
                                }
                                break;

                            // check for the start of an AutoReload element
                            case LoadState.MruName:
                                // AutoReload is optional. Any other element is passed to the
                                // Location case through goto case, so a File with only Name and
                                // Location still loads.
                                if ( reader.Name == "AutoReload" )
                                {
                                    // An unparsable value leaves IsAutoReload unchanged.
                                    try {mru.IsAutoReload = bool.Parse(reader.ReadString());}
                                    catch {}
                                    state = LoadState.MruAutoReload;
                                }
                                else goto case LoadState.MruAutoReload;
                                break;

                            // check for the start of an Location element
                            case LoadState.MruAutoReload:
                                if ( reader.Name == "Location" )
                                {
                                    // An entry is kept only when it has a name and its file still
                                    // exists on disk. Entries for deleted files disappear at load
                                    // and are not written back at close.
                                    if ( mru.Name != null )
                                    {
                                        mru.FileName = reader.ReadString();
                                        if ( File.Exists(mru.FileName) )
                                        {
                                            // When the list is full, the last entry is dropped
                                            // before appending, so the count never goes above
                                            // mruMax.
                                            if (MDIForm.mruList.Count >= MDIForm.mruMax) 
                                                MDIForm.mruList.RemoveAt(MDIForm.mruList.Count - 1);
                                            MDIForm.mruList.Add(mru);
                                        }
                                    }
                                    // Goes back to MruList so the next File element starts a new
                                    // entry.
                                    state = LoadState.MruList;
                                }
                                break;
                        }
                    }
                }
                }
                // A malformed or cut-short file keeps what was read before the fault, and the
                // next close writes the file anew.
                catch ( XmlException )
                {
                }
                finally
                {
                    reader.Close();
                }
            }
        }

        //-----------------------------------------------------------------------
        // Clean up any resources being used
        //-----------------------------------------------------------------------
        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                if (components != null) 
                    components.Dispose();
            }
            base.Dispose( disposing );
        }
        //-----------------------------------------------------------------------
        // Designer generated method - do not modify the contents of this method
        //-----------------------------------------------------------------------
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MDIForm));
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.FileMenu = new System.Windows.Forms.MenuItem();
            this.FileNewMenu = new System.Windows.Forms.MenuItem();
            this.FileOpenMenu = new System.Windows.Forms.MenuItem();
            this.FileRecentMenu = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.FileExitMenu = new System.Windows.Forms.MenuItem();
            this.WindowMenu = new System.Windows.Forms.MenuItem();
            this.WindowArrangeMenu = new System.Windows.Forms.MenuItem();
            this.WindowCascadeMenu = new System.Windows.Forms.MenuItem();
            this.WindowHorizontalMenu = new System.Windows.Forms.MenuItem();
            this.WindowVerticalMenu = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.WindowCloseMenu = new System.Windows.Forms.MenuItem();
            this.HelpMenu = new System.Windows.Forms.MenuItem();
            this.HelpContentsMenu = new System.Windows.Forms.MenuItem();
            this.HelpAboutMenu = new System.Windows.Forms.MenuItem();
            this.OpenDialog = new System.Windows.Forms.OpenFileDialog();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                    this.FileMenu,
                    this.WindowMenu,
                    this.HelpMenu});
            // 
            // FileMenu
            // 
            this.FileMenu.Index = 0;
            this.FileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                    this.FileNewMenu,
                    this.FileOpenMenu,
                    this.FileRecentMenu,
                    this.menuItem1,
                    this.FileExitMenu});
            this.FileMenu.MergeType = System.Windows.Forms.MenuMerge.MergeItems;
            this.FileMenu.Text = "&File";
            this.FileMenu.Popup += new System.EventHandler(this.FileMenu_Popup);
            // 
            // FileNewMenu
            // 
            this.FileNewMenu.Index = 0;
            this.FileNewMenu.Text = "&New";
            this.FileNewMenu.Click += new System.EventHandler(this.FileNewMenu_Click);
            // 
            // FileOpenMenu
            // 
            this.FileOpenMenu.Index = 1;
            this.FileOpenMenu.MergeOrder = 1;
            this.FileOpenMenu.Text = "&Open...";
            this.FileOpenMenu.Click += new System.EventHandler(this.FileOpenMenu_Click);
            // 
            // FileRecentMenu
            // 
            this.FileRecentMenu.Index = 2;
            this.FileRecentMenu.MergeOrder = 2;
            this.FileRecentMenu.Text = "&Recent";
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 3;
            this.menuItem1.MergeOrder = 20;
            this.menuItem1.Text = "-";
            // 
            // FileExitMenu
            // 
            this.FileExitMenu.Index = 4;
            this.FileExitMenu.MergeOrder = 21;
            this.FileExitMenu.Text = "E&xit";
            this.FileExitMenu.Click += new System.EventHandler(this.FileExitMenu_Click);
            // 
            // WindowMenu
            // 
            this.WindowMenu.Index = 1;
            this.WindowMenu.MdiList = true;
            this.WindowMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                    this.WindowArrangeMenu,
                    this.WindowCascadeMenu,
                    this.WindowHorizontalMenu,
                    this.WindowVerticalMenu,
                    this.menuItem2,
                    this.WindowCloseMenu});
            this.WindowMenu.MergeOrder = 90;
            this.WindowMenu.Text = "&Window";
            this.WindowMenu.Popup += new System.EventHandler(this.WindowMenu_Popup);
            // 
            // WindowArrangeMenu
            // 
            this.WindowArrangeMenu.Index = 0;
            this.WindowArrangeMenu.Text = "&Arrange Icon";
            this.WindowArrangeMenu.Click += new System.EventHandler(this.WindowArrangeMenu_Click);
            // 
            // WindowCascadeMenu
            // 
            this.WindowCascadeMenu.Index = 1;
            this.WindowCascadeMenu.Text = "&Cascade";
            this.WindowCascadeMenu.Click += new System.EventHandler(this.WindowCascadeMenu_Click);
            // 
            // WindowHorizontalMenu
            // 
            this.WindowHorizontalMenu.Index = 2;
            this.WindowHorizontalMenu.Text = "Tile &Horizontal";
            this.WindowHorizontalMenu.Click += new System.EventHandler(this.WindowHorizontalMenu_Click);
            // 
            // WindowVerticalMenu
            // 
            this.WindowVerticalMenu.Index = 3;
            this.WindowVerticalMenu.Text = "Tile &Vertical";
            this.WindowVerticalMenu.Click += new System.EventHandler(this.WindowVerticalMenu_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Index = 4;
            this.menuItem2.Text = "-";
            // 
            // WindowCloseMenu
            // 
            this.WindowCloseMenu.Index = 5;
            this.WindowCloseMenu.Text = "C&lose All";
            this.WindowCloseMenu.Click += new System.EventHandler(this.WindowCloseMenu_Click);
            // 
            // HelpMenu
            // 
            this.HelpMenu.Index = 2;
            this.HelpMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                    this.HelpContentsMenu,
                    this.HelpAboutMenu});
            this.HelpMenu.MergeOrder = 91;
            this.HelpMenu.Text = "&Help";
			// 
			// HelpContentsMenu
			// 
			this.HelpContentsMenu.Index = 0;
			this.HelpContentsMenu.Text = "&Contents...";
			this.HelpContentsMenu.Click += new System.EventHandler(this.HelpContentsMenu_Click);

            // 
            // HelpAboutMenu
            // 
            this.HelpAboutMenu.Index = 1;
            this.HelpAboutMenu.Text = "&About...";
            this.HelpAboutMenu.Click += new System.EventHandler(this.HelpAboutMenu_Click);
            // 
            // OpenDialog
            // 
            this.OpenDialog.DefaultExt = "*.RL.XML";
            this.OpenDialog.Filter = "Receiver Loader (*.RL.XML)|*.RL.XML|All Files (*.*)|*.*";
            this.OpenDialog.RestoreDirectory = true;
            // 
            // MDIForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(517, 416);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.IsMdiContainer = true;
            this.Menu = this.mainMenu;
            this.Name = "MDIForm";
            this.Text = "DorsaTro";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MDIForm_Closing);
        }

        // Read-only property that gets the assembly directory
        public static string AssemblyDirectory { get {return MDIForm.assemblyDirectory;} }

        // Read/write property for the list name
        public static string ListName
        {
            get {return MDIForm.listName;}
            set
            {
                // Null is stored as an empty string, so the config writer always has text to
                // write.
                if ( value == null ) MDIForm.listName = string.Empty;
                else MDIForm.listName = value;
            }
        }

        // Adds an object to the MRU list
        public static void AddMru(MruObject mru)
        {
            // An entry already in the list is moved to the front: its list slot and the menu item
            // at the same index are both removed before it is inserted again at 0.
            int index = MDIForm.mruList.IndexOf(mru);
            if ( index != -1 )
            {
                // move to front
                MDIForm.mruList.RemoveAt(index);
                MDIForm.self.FileRecentMenu.MenuItems.RemoveAt(index);
            }
            else
            {
                // A new entry added to a full list evicts the oldest one, which is last in both
                // the list and the menu, so the two stay aligned.
                if (MDIForm.mruList.Count >= MDIForm.mruMax)
                {
                    MDIForm.mruList.RemoveAt(MDIForm.mruList.Count - 1);
                    MDIForm.self.FileRecentMenu.MenuItems.RemoveAt(MDIForm.self.FileRecentMenu.MenuItems.Count - 1);
                }
            }
            MDIForm.mruList.Insert(0,mru);
            // SetMruMenu creates a new menu item and inserts it at the top, matching the insert at
            // index 0 above.
            MDIForm.self.SetMruMenu(mru);
        }

		private void FileExitMenu_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

        internal void FileMenu_Popup(object sender, System.EventArgs e)
        {
            // Recent is enabled only while the list has entries, and this is checked each time the
            // File menu opens.
            if ( MDIForm.mruList.Count == 0 )
                this.FileRecentMenu.Enabled = false;
            else
                this.FileRecentMenu.Enabled = true;
        }

		private void FileNewMenu_Click(object sender, System.EventArgs e)
		{
            MainForm form = new MainForm(this);
			form.Show();
		}

        private void FileOpenMenu_Click(object sender, System.EventArgs e)
        {
            if ( this.OpenDialog.ShowDialog(this) == DialogResult.OK )
            {
                // The new child's Mru object gets the chosen path and becomes the newest recent
                // entry.
                MainForm form = new MainForm(this.OpenDialog.FileName,this);
                form.Show();
                MruObject mru = form.Mru;
                mru.FileName = this.OpenDialog.FileName;
                MDIForm.AddMru(mru);
            }
        }

        private void FileRecent_Click(object sender, System.EventArgs e)
        {
            MenuItem menu = sender as MenuItem;
            if ( menu != null )
            {
                // When an open child's title equals the menu text, that window is restored or
                // brought forward and the file is not loaded again.
                Form[] forms = this.MdiChildren;
                foreach ( Form child in forms )
                {
                    if ( child.Text == menu.Text )
                    {
                        if ( child.WindowState == FormWindowState.Minimized )
                            child.WindowState = FormWindowState.Normal;
                        else child.BringToFront();
                        return;
                    }
                }
                // menu.Index picks the entry because menu positions mirror mruList order.
                MruObject mru = (MruObject)MDIForm.mruList[menu.Index];
                MainForm form = new MainForm(mru.FileName,this);
                form.Mru = mru;
                form.Show();
                MDIForm.AddMru(mru);
            }
        }

        private void HelpAboutMenu_Click(object sender, System.EventArgs e)
        {
            FormAbout about = new FormAbout();
            about.ShowDialog();
        }
		//-----------------------------------------------------------------------
		// Opens the help contents when the help contents menu button is clicked.
		private void HelpContentsMenu_Click(object sender, System.EventArgs e)
		{
			// Opens the help page through the shell with Help as the working folder. The default
			// shell execution in .NET Framework hands the HTML file to its associated program.
			Process pd = new Process();
			ProcessStartInfo pi = pd.StartInfo;

			pi.FileName = AssemblyDirectory + "\\Help\\HelpContents.html";
			pi.WorkingDirectory = AssemblyDirectory + "\\Help";
			
			pd.Start();
			pd.Dispose();
		}
		//-----------------------------------------------------------------------
        private void MDIForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Rewrites Config.xml on every close. ListName is always written, but MRUList and its
            // max attribute appear only when the list has entries, so an empty list lets max
            // return to 16 on the next start.
            XmlTextWriter writer = new XmlTextWriter(MDIForm.configName,System.Text.Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            writer.WriteStartElement("Config");
            writer.WriteStartElement("ListName");
            writer.WriteString(MDIForm.listName);
            writer.WriteEndElement();
            if ( MDIForm.mruList.Count > 0 )
            {
                writer.WriteStartElement("MRUList");
                writer.WriteAttributeString("max",MDIForm.mruMax.ToString());
                foreach ( MruObject mru in MDIForm.mruList )
                {
                    writer.WriteStartElement("File");
                    writer.WriteStartElement("Name");
                    writer.WriteString(mru.Name);
                    writer.WriteEndElement();
                    writer.WriteStartElement("AutoReload");
                    // Written in lower case as true or false, the form the loader passes to
                    // bool.Parse.
                    writer.WriteString(mru.IsAutoReload.ToString().ToLower());
                    writer.WriteEndElement();
                    writer.WriteStartElement("Location");
                    writer.WriteString(mru.FileName);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.Close();
        }

        // Gets the directory that the executable is running in.
        private static void SetDirectory()
        {
            // Cuts the path at the last directory separator. For C:\Tools\Loader.exe the result is
            // C:\Tools, and for /opt/tools/Loader.exe it is /opt/tools.
            string fileName = Assembly.GetExecutingAssembly().Location;
            int index = fileName.LastIndexOf(Path.DirectorySeparatorChar);
            if ( index != -1 )
                MDIForm.assemblyDirectory = fileName.Remove(index,fileName.Length-index);
        }

        private void SetMruMenu(MruObject mru)
        {
            // Each entry gets a new item whose Click goes to FileRecent_Click. The item is stored
            // on the entry.
            mru.Menu = new MenuItem(mru.Name,new System.EventHandler(this.FileRecent_Click) );
            this.FileRecentMenu.MenuItems.Add(0, mru.Menu);
        }

        private void WindowArrangeMenu_Click(object sender, System.EventArgs e)
        {
            this.LayoutMdi(MdiLayout.ArrangeIcons);
        }

        private void WindowCascadeMenu_Click(object sender, System.EventArgs e)
        {
            this.LayoutMdi(MdiLayout.Cascade);
        }

        private void WindowCloseMenu_Click(object sender, System.EventArgs e)
        {
            // MdiChildren returns an array, so the windows are closed one at a time from that
            // array.
            Form[] forms = this.MdiChildren;
            foreach ( Form form in forms )
                form.Close();
        }

        private void WindowHorizontalMenu_Click(object sender, System.EventArgs e)
        {
            this.LayoutMdi(MdiLayout.TileHorizontal);
        }

        private void WindowMenu_Popup(object sender, System.EventArgs e)
        {
            // The arrange, tile and close items are enabled only while at least one child window
            // is open.
            if ( this.MdiChildren.Length > 0 )
            {
                this.WindowArrangeMenu.Enabled = true;
                this.WindowCascadeMenu.Enabled = true;
                this.WindowHorizontalMenu.Enabled = true;
                this.WindowVerticalMenu.Enabled = true;
                this.WindowCloseMenu.Enabled = true;
            }
            else
            {
                this.WindowArrangeMenu.Enabled = false;
                this.WindowCascadeMenu.Enabled = false;
                this.WindowHorizontalMenu.Enabled = false;
                this.WindowVerticalMenu.Enabled = false;
                this.WindowCloseMenu.Enabled = false;
            }
        }

        private void WindowVerticalMenu_Click(object sender, System.EventArgs e)
        {
            this.LayoutMdi(MdiLayout.TileVertical);
        }

        protected override void WndProc(ref Message m)
        {
            // Every message goes through HandleMessage before default processing. HandleMessage
            // only records state and never consumes a message.
            this.HandleMessage(ref m);
            base.WndProc(ref m);
        }

        public void HandleMessage(ref Message intMessage)
        {
            // The detection messages set receiverType and the complete message sets the
            // passthrough status. All other messages are ignored, and the stored values stay until
            // another matching message arrives.
            switch ( (uint)intMessage.Msg )
            {
                case (uint)WindowsMessages.WM.P300A_DETECTED:
                    this.receiverType = RT.RECEIVER_P300A_OEMV;
                    break;
                case (uint)WindowsMessages.WM.P300B_DETECTED:
                    this.receiverType = RT.RECEIVER_P300B;
                    break;
                case (uint)WindowsMessages.WM.P200N_DETECTED:
                    this.receiverType = RT.RECEIVER_P200N;
                    break;
                case (uint)WindowsMessages.WM.P200NOEMSTAR_DETECTED:
                    this.receiverType = RT.RECEIVER_P200NOEMSTAR;
                    break;
                case (uint)WindowsMessages.WM.P300USB_DETECTED:
                    this.receiverType = RT.RECEIVER_P300USB;
                    break;
                case (uint)WindowsMessages.WM.P300B_PASSTHRUSUCCESS:
                    this.receiverStatus = RS.RECEIVER_IN_PASSTHRU;
                    break;
            }
        }

        public RT ReceiverType {get{return this.receiverType;}}
        /// <summary>
        /// Unlike ReceiverType, the status can also be changed from outside the form.
        /// </summary>
        public RS ReceiverStatus {get{return this.receiverStatus;} set{this.receiverStatus=value;}}

        /// <summary>
        /// Steps of the config reader's state machine, listed in the order the elements are
        /// expected.
        /// </summary>
        private enum LoadState {Seeking,ListName,MruList,MruFile,MruName,MruAutoReload,MruLocation};
    }
}
