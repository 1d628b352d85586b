/*
 * Shows an install list as a three-level checkable tree of products, their files and each file's
 * versions, and keeps every checkbox in step with the Enabled flag of the object stored in its
 * node's Tag. A list comes in through the InstallList property or the File Open menu, and both
 * paths rebuild the whole tree with GrowTree. A check change is written into the model, then
 * ToggleChecks reads every node back from the model. The SuspendToggleChecks flag stops the check
 * events that this re-read raises from starting another pass. Selecting a node shows its notes or
 * description below the tree.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Raven.XmlInstallList;

namespace Raven.DorsaTro
{
	internal sealed class FormInstallList : System.Windows.Forms.Form
	{
		protected override void Dispose( bool disposing )
		{
			if (disposing)
				if (components != null) 
					components.Dispose();
			base.Dispose( disposing );
		}

		//==============================================================================
		#region Constructor
		//==============================================================================
		public FormInstallList()
		{
            InitializeComponent();
            // Created after InitializeComponent, so the property getter never returns null; the
            // tree stays empty until a list is assigned or opened.
            this.installList = new InstallList();

			// Pull the current path information.
			OpenDialog.InitialDirectory = string.Format("{0}", MDIForm.AssemblyDirectory);
			this.MinimumSize = new System.Drawing.Size( 240, 240 );
		}
		#endregion


		//==============================================================================
		#region Public Properties
		//==============================================================================
		internal InstallList	InstallList
		{
			get{ return installList; }
			set
			{
				// A null assignment is ignored, which keeps the current list and tree.
				if (value != null)
				{
					installList = value;
					GrowTree();
				}
			}
		}


		public string			InstallListName
		{
			get { return installListName; }
			set
			{
                // Null is stored as an empty string so FileOpenMenu_Click can always copy the name
                // into OpenDialog.FileName.
                if (value == null)
                {
                    installListName = string.Empty;
                }
                else
                {
                    installListName = value;
                }
			}
		}
		#endregion


		//==============================================================================
		#region File Menu Events
		//==============================================================================
		private void FileExitMenu_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void FileOpenMenu_Click(object sender, System.EventArgs e)
		{
			// Pre-fills the dialog with the last loaded path, or leaves it blank when no file has
			// been opened yet.
			OpenDialog.FileName = installListName;
			if (OpenDialog.ShowDialog(this) == DialogResult.OK)
			{
				if (installList.Load(OpenDialog.FileName))
				{
					installListName = OpenDialog.FileName;
					GrowTree();
				}
				else
				{
					// On a failed load the tree is cleared, but installListName keeps the previous
					// path.
					InstallTree.Nodes.Clear();
                    System.Windows.Forms.MessageBox.Show(
						this,
						string.Format("The configuration file, {0}, could not be loaded.", OpenDialog.FileName),
						"ERROR",
						System.Windows.Forms.MessageBoxButtons.OK,
						System.Windows.Forms.MessageBoxIcon.Error);
				}
			}
		}
		#endregion


		//==============================================================================
		#region Private Methods
		//==============================================================================
		private void GrowTree()
		{
			InstallTree.SuspendLayout();

			// Every rebuild starts from an empty tree, so nodes from an earlier list never remain.
			TreeNodeCollection	root = InstallTree.Nodes;
			root.Clear();

			foreach (IProduct product in installList.CloneProducts( CloneLevel.Shallow ))
			{
				TreeNode			productNode = new TreeNode(string.Format("PRODUCT: {0}", product.Name));
				// Checked is set before the node is added, so while the tree is built no
				// AfterCheck reaches InstallTree_AfterCheck and nothing is written back to the
				// model.
				productNode.Checked = product.Enabled;
				productNode.Tag = product;
				root.Add(productNode);
				TreeNodeCollection	productRoot = productNode.Nodes;

				IFile[] files = product.CloneFiles(CloneLevel.Shallow);
				foreach (IFile file in files)
				{
					TreeNode			fileNode = new TreeNode(string.Format("FILE: {0}", file.Name));
					fileNode.Checked = file.Enabled;
					fileNode.Tag = file;
					productRoot.Add(fileNode);
					TreeNodeCollection	fileRoot = fileNode.Nodes;

					IVariation[]	variations = file.CloneVariations(CloneLevel.Shallow);
					foreach (IVariation variation in variations)
					{
						TreeNode		versionNode = new TreeNode(string.Format("VERSION: {0}", variation.Version));
						versionNode.Checked = variation.Enabled;
						versionNode.Tag = variation;
						fileRoot.Add(versionNode);
					}
				}
			}

			InstallTree.ResumeLayout();
		}


		/// <summary>
		/// Every Tag must implement IEnabled, or the casts below throw.
		/// </summary>
		private void ToggleChecks()
		{
			lock (this)
			{
                if (SuspendToggleChecks)
                {
                    return;
                }
                // Setting Checked below raises AfterCheck for each changed node, and the handler
                // returns at once while this flag is set. Without the flag, each of those events
                // would start another full pass.
                SuspendToggleChecks = true;
			}

			InstallTree.SuspendLayout();

			foreach (TreeNode root in InstallTree.Nodes)
			{
				// Each node is re-read from the model, not from its parent, so a change the model
				// makes to related items is reflected here.
				root.Checked = ((IEnabled)root.Tag).Enabled;
				foreach (TreeNode fileNode in root.Nodes)
				{
					fileNode.Checked = ((IEnabled)fileNode.Tag).Enabled;
					foreach (TreeNode versionNode in fileNode.Nodes)
					{
						versionNode.Checked = ((IEnabled)versionNode.Tag).Enabled;
					}
				}
			}

			InstallTree.ResumeLayout();

			lock (this)
			{
				SuspendToggleChecks = false;
			}
		}
		#endregion


		//==============================================================================
		#region Event Handlers
		//==============================================================================
		private void InstallTree_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			lock (this)
			{
                if (SuspendToggleChecks)
                {
                    return;
                }
			}
			((IEnabled)e.Node.Tag).Enabled = e.Node.Checked;
			ToggleChecks();
		}

		private void InstallTree_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			object	data = e.Node.Tag;
			// Only the Tag's type decides the text: a version shows its notes, and a file or
			// product shows its description. Any other Tag clears the box.
			if (data is IVariation)
			{
				NotesEdit.Text = string.Format("NOTES:  {0}", ((IVariation)data).Notes);
				return;
			}

			if (data is IFile)
			{
				NotesEdit.Text = string.Format("DESCRIPTION:  {0}", ((IFile)data).Description);
				return;
			}

			if (data is IProduct)
			{
				NotesEdit.Text = string.Format("DESCRIPTION:  {0}", ((IProduct)data).Description);
				return;
			}

			NotesEdit.Text = string.Empty;
		}

		private void LocalHelpButton_Click(object sender, System.EventArgs e)
		{
		    System.Diagnostics.Process  process = new System.Diagnostics.Process();
		    System.Diagnostics.ProcessStartInfo startInfo = process.StartInfo;

		    // The path is built from the assembly directory, so the page must be in a Help folder
		    // beside it. This handler also serves the Help > Install List menu item.
		    startInfo.FileName = MDIForm.AssemblyDirectory + "\\Help\\HelpInstallList.html";
		    startInfo.WorkingDirectory = MDIForm.AssemblyDirectory + "\\Help";
		    process.Start();
		    process.Dispose();
        }
        #endregion


		#region Private Class Fields
		private System.Windows.Forms.Button OkButton;
        private System.Windows.Forms.Button AbortButton;
        private System.Windows.Forms.OpenFileDialog OpenDialog;
        private System.Windows.Forms.MainMenu MainMenu;
        private System.Windows.Forms.MenuItem FileMenu;
        private System.Windows.Forms.MenuItem FileExitMenu;
        private System.Windows.Forms.MenuItem FileOpenMenu;
        private System.Windows.Forms.RichTextBox NotesEdit;
		private System.Windows.Forms.TreeView InstallTree;
		private System.Windows.Forms.Button LocalHelpButton;
		private System.Windows.Forms.MenuItem HelpMenu;
		private System.Windows.Forms.MenuItem HelpInstallListMenu;
        private InstallList			installList;
        /// <summary>
        /// True while ToggleChecks is setting checkboxes from the model. During that time
        /// InstallTree_AfterCheck ignores events.
        /// </summary>
        private bool				SuspendToggleChecks;
		#endregion

		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormInstallList));
            this.OkButton = new System.Windows.Forms.Button();
            this.AbortButton = new System.Windows.Forms.Button();
            this.OpenDialog = new System.Windows.Forms.OpenFileDialog();
            this.MainMenu = new System.Windows.Forms.MainMenu();
            this.FileMenu = new System.Windows.Forms.MenuItem();
            this.FileOpenMenu = new System.Windows.Forms.MenuItem();
            this.FileExitMenu = new System.Windows.Forms.MenuItem();
            this.NotesEdit = new System.Windows.Forms.RichTextBox();
            this.InstallTree = new System.Windows.Forms.TreeView();
            this.LocalHelpButton = new System.Windows.Forms.Button();
            this.HelpMenu = new System.Windows.Forms.MenuItem();
            this.HelpInstallListMenu = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            // 
            // OkButton
            // 
            this.OkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OkButton.Location = new System.Drawing.Point(4, 208);
            this.OkButton.Name = "OkButton";
            this.OkButton.TabIndex = 0;
            this.OkButton.Text = "OK";
            // 
            // AbortButton
            // 
            this.AbortButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.AbortButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.AbortButton.Location = new System.Drawing.Point(232, 208);
            this.AbortButton.Name = "AbortButton";
            this.AbortButton.TabIndex = 3;
            this.AbortButton.Text = "Cancel";
            // 
            // OpenDialog
            // 
            this.OpenDialog.DefaultExt = "*.xml";
            this.OpenDialog.Filter = "Instal List File (*.xml)|*.xml|All files (*.*)|*.*";
            this.OpenDialog.RestoreDirectory = true;
            this.OpenDialog.Title = "Open Install List";
            // 
            // MainMenu
            // 
            this.MainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                      this.FileMenu,
                                                                                      this.HelpMenu});
            // 
            // FileMenu
            // 
            this.FileMenu.Index = 0;
            this.FileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                     this.FileOpenMenu,
                                                                                     this.FileExitMenu});
            this.FileMenu.Text = "&File";
            // 
            // FileOpenMenu
            // 
            this.FileOpenMenu.Index = 0;
            this.FileOpenMenu.Text = "&Open...";
            this.FileOpenMenu.Click += new System.EventHandler(this.FileOpenMenu_Click);
            // 
            // FileExitMenu
            // 
            this.FileExitMenu.Index = 1;
            this.FileExitMenu.Text = "E&xit";
            this.FileExitMenu.Click += new System.EventHandler(this.FileExitMenu_Click);
            // 
            // NotesEdit
            // 
            this.NotesEdit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.NotesEdit.Location = new System.Drawing.Point(0, 152);
            this.NotesEdit.Name = "NotesEdit";
            this.NotesEdit.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.NotesEdit.Size = new System.Drawing.Size(312, 48);
            this.NotesEdit.TabIndex = 2;
            this.NotesEdit.TabStop = false;
            this.NotesEdit.Text = "";
            // 
            // InstallTree
            // 
            this.InstallTree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.InstallTree.CheckBoxes = true;
            this.InstallTree.ImageIndex = -1;
            this.InstallTree.Location = new System.Drawing.Point(0, 0);
            this.InstallTree.Name = "InstallTree";
            this.InstallTree.SelectedImageIndex = -1;
            this.InstallTree.Size = new System.Drawing.Size(312, 148);
            this.InstallTree.TabIndex = 1;
            this.InstallTree.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.InstallTree_AfterCheck);
            this.InstallTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.InstallTree_AfterSelect);
            // 
            // LocalHelpButton
            // 
            this.LocalHelpButton.Location = new System.Drawing.Point(119, 208);
            this.LocalHelpButton.Name = "LocalHelpButton";
            this.LocalHelpButton.TabIndex = 4;
            this.LocalHelpButton.TabStop = false;
            this.LocalHelpButton.Text = "Help";
            this.LocalHelpButton.Click += new System.EventHandler(this.LocalHelpButton_Click);
            // 
            // HelpMenu
            // 
            this.HelpMenu.Index = 1;
            this.HelpMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                      this.HelpInstallListMenu});
            this.HelpMenu.Text = "&Help";
            // 
            // HelpInstallListMenu
            // 
            this.HelpInstallListMenu.Index = 0;
            this.HelpInstallListMenu.Text = "&Install List";
            this.HelpInstallListMenu.Click += new System.EventHandler(this.LocalHelpButton_Click);
            // 
            // FormInstallList
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(312, 233);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.LocalHelpButton,
                                                                          this.InstallTree,
                                                                          this.NotesEdit,
                                                                          this.AbortButton,
                                                                          this.OkButton});
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Menu = this.MainMenu;
            this.Name = "FormInstallList";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Install List";
            this.ResumeLayout(false);
        }

		private System.ComponentModel.IContainer components = null;
		private string installListName = string.Empty;

	}
}
