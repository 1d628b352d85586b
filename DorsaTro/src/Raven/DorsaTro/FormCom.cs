/*
 * A fixed-size dialog for the COM port settings of a session: the port number, the baud rate at
 * which the connection is made and the baud rate of the downloads, with OK and Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Raven.DorsaTro
{
	internal sealed class FormCom : Form
	{
		/// <summary>
		/// One boxed int list shared by both combo boxes. The getters unbox SelectedItem, so they
		/// expect one of these values to be selected.
		/// </summary>
		private static readonly object[] bauds = {2400, 4800, 9600, 19200, 38400, 57600, 115200};

		public int PortNumber
		{
			get {return (int)PortEdit.Value;}
			// PortEdit accepts 1 to 99, and a value outside that range is rejected by
			// NumericUpDown.
			set {PortEdit.Value = value;}
		}

		public int ConnectionBaud
		{
			get {return (int)ConnectionBaudCombo.SelectedItem;}
			set {ConnectionBaudCombo.SelectedItem = value;}
		}

		public int DownloadBaud
		{
			get {return (int)DownloadBaudCombo.SelectedItem;}
			set {DownloadBaudCombo.SelectedItem = value;}
		}

		Label PortLabel;
		Label ConnectionBaudLabel;
		Label DownloadBaudLabel;
		NumericUpDown PortEdit;
		ComboBox ConnectionBaudCombo;
		ComboBox DownloadBaudCombo;
		Button OkButton;
		Button AbortButton;

		public FormCom()
		{
			InitializeComponent();
			// Preselects values so that both baud getters have an item to unbox before the user
			// picks one.
			ConnectionBaud = 9600;
			DownloadBaud = 115200;
		}

		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormCom));
			this.PortLabel = new System.Windows.Forms.Label();
			this.ConnectionBaudLabel = new System.Windows.Forms.Label();
			this.DownloadBaudLabel = new System.Windows.Forms.Label();
			this.PortEdit = new System.Windows.Forms.NumericUpDown();
			this.ConnectionBaudCombo = new System.Windows.Forms.ComboBox();
			this.DownloadBaudCombo = new System.Windows.Forms.ComboBox();
			this.OkButton = new System.Windows.Forms.Button();
			this.AbortButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.PortEdit)).BeginInit();
			this.SuspendLayout();
			// 
			// PortLabel
			// 
			this.PortLabel.Location = new System.Drawing.Point(4, 8);
			this.PortLabel.Name = "PortLabel";
			this.PortLabel.Size = new System.Drawing.Size(100, 16);
			this.PortLabel.Text = "COM Port:";
			// 
			// PortEdit
			// 
			this.PortEdit.Location = new System.Drawing.Point(108, 4);
			this.PortEdit.Minimum = new decimal(1);
			this.PortEdit.Maximum = new decimal(99);
			this.PortEdit.Name = "PortEdit";
			this.PortEdit.Size = new System.Drawing.Size(140, 20);
			this.PortEdit.TabIndex = 0;
			// 
			// ConnectionBaudLabel
			// 
			this.ConnectionBaudLabel.Location = new System.Drawing.Point(4, 36);
			this.ConnectionBaudLabel.Name = "ConnectionBaudLabel";
			this.ConnectionBaudLabel.Size = new System.Drawing.Size(100, 16);
			this.ConnectionBaudLabel.Text = "Connection Baud:";
			// 
			// ConnectionBaudCombo
			// 
			this.ConnectionBaudCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ConnectionBaudCombo.Items.AddRange(bauds);
			this.ConnectionBaudCombo.Location = new System.Drawing.Point(108, 32);
			this.ConnectionBaudCombo.Name = "ConnectionBaudCombo";
			this.ConnectionBaudCombo.Size = new System.Drawing.Size(140, 21);
			this.ConnectionBaudCombo.TabIndex = 1;
			// 
			// DownloadBaudLabel
			// 
			this.DownloadBaudLabel.Location = new System.Drawing.Point(4, 64);
			this.DownloadBaudLabel.Name = "DownloadBaudLabel";
			this.DownloadBaudLabel.Size = new System.Drawing.Size(100, 16);
			this.DownloadBaudLabel.Text = "Download Baud:";
			// 
			// DownloadBaudCombo
			// 
			this.DownloadBaudCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.DownloadBaudCombo.Items.AddRange(bauds);
			this.DownloadBaudCombo.Location = new System.Drawing.Point(108, 60);
			this.DownloadBaudCombo.Name = "DownloadBaudCombo";
			this.DownloadBaudCombo.Size = new System.Drawing.Size(140, 21);
			this.DownloadBaudCombo.TabIndex = 2;
			// 
			// OkButton
			// 
			this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OkButton.Location = new System.Drawing.Point(4, 92);
			this.OkButton.Name = "OkButton";
			this.OkButton.TabIndex = 3;
			this.OkButton.Text = "OK";
			// 
			// AbortButton
			// 
			this.AbortButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.AbortButton.Location = new System.Drawing.Point(172, 92);
			this.AbortButton.Name = "AbortButton";
			this.AbortButton.TabIndex = 4;
			this.AbortButton.Text = "Cancel";
			// 
			// FormCom
			// 
			this.AcceptButton = this.OkButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.AbortButton;
			this.ClientSize = new System.Drawing.Size(252, 120);
			this.Controls.Add(this.PortLabel);
			this.Controls.Add(this.PortEdit);
			this.Controls.Add(this.ConnectionBaudLabel);
			this.Controls.Add(this.ConnectionBaudCombo);
			this.Controls.Add(this.DownloadBaudLabel);
			this.Controls.Add(this.DownloadBaudCombo);
			this.Controls.Add(this.OkButton);
			this.Controls.Add(this.AbortButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormCom";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "COM Port Settings";
			((System.ComponentModel.ISupportInitialize)(this.PortEdit)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
