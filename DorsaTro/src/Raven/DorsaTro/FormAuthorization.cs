/*
 * A fixed-size dialog for entering an authorization code in one text box, with Send as the accept
 * button that returns OK and Cancel as the cancel button that returns Cancel. Callers read and
 * preset the text through the AuthorizationCode property. The Send handler checks the receiver
 * type held by the MDI parent.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using WindowsMessages;
namespace Raven.DorsaTro
{
	/// <summary>
	/// Members carry no explicit values, so they are numbered from zero in the order listed, and
	/// inserting a member renumbers every member after it.
	/// </summary>
	enum RT
	{
		RECEIVER_NOT_DETECTED,
		RECEIVER_P300A_OEM4,
		RECEIVER_P300A_OEMV,
		RECEIVER_P300B,
		RECEIVER_P200N,
		RECEIVER_P200NOEMSTAR,
		RECEIVER_P300USB
	};
	enum RS
	{
		RECEIVER_NOT_DETECTED,
		RECEIVER_IN_PASSTHRU
	};

	/// <summary>
	/// Summary description for FormAuthorization.
	/// </summary>
	public class FormAuthorization : Form
	{
		public enum MethodType{CodeFile,DirectEntry};

		/// <summary>
		/// Reads and writes the text box directly, so the value is whatever the user has typed at
		/// that moment.
		/// </summary>
		public string AuthorizationCode 
		{
			get {return (DirectEdit.Text);}

			set 
			{ 
				if(value == null)
				{
					DirectEdit.Text = String.Empty;
				}
				else
				{
					DirectEdit.Text = value;
				}
			}
		}

		Button AbortButton;
		Label label1;
		Panel AuthorizationPanel;
		TextBox DirectEdit;
		Button SendButton;
		// Required designer variable.
		private System.ComponentModel.Container components = null;
		OpenFileDialog openFileDialog;

		public FormAuthorization()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormAuthorization));
			this.SendButton = new System.Windows.Forms.Button();
			this.AbortButton = new System.Windows.Forms.Button();
			this.AuthorizationPanel = new System.Windows.Forms.Panel();
			this.DirectEdit = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.AuthorizationPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// SendButton
			// 
			this.SendButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.SendButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.SendButton.Location = new System.Drawing.Point(4, 68);
			this.SendButton.Name = "SendButton";
			this.SendButton.TabIndex = 0;
			this.SendButton.Text = "Send";
			this.SendButton.Click += new System.EventHandler(this.SendButton_Click);
			// 
			// AbortButton
			// 
			this.AbortButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.AbortButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.AbortButton.Location = new System.Drawing.Point(176, 68);
			this.AbortButton.Name = "AbortButton";
			this.AbortButton.TabIndex = 2;
			this.AbortButton.Text = "Cancel";
			// 
			// AuthorizationPanel
			// 
			this.AuthorizationPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.AuthorizationPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.AuthorizationPanel.Controls.Add(this.DirectEdit);
			this.AuthorizationPanel.Controls.Add(this.label1);
			this.AuthorizationPanel.Location = new System.Drawing.Point(4, 4);
			this.AuthorizationPanel.Name = "AuthorizationPanel";
			this.AuthorizationPanel.Size = new System.Drawing.Size(246, 56);
			this.AuthorizationPanel.TabIndex = 1;
			// 
			// DirectEdit
			// 
			this.DirectEdit.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.DirectEdit.Location = new System.Drawing.Point(4, 28);
			this.DirectEdit.Name = "DirectEdit";
			this.DirectEdit.Size = new System.Drawing.Size(236, 20);
			this.DirectEdit.TabIndex = 1;
			this.DirectEdit.Text = "";
			this.DirectEdit.TextChanged += new System.EventHandler(this.Authorization_CheckedChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(72, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(101, 16);
			this.label1.TabIndex = 4;
			this.label1.Text = "Authorization Code";
			// 
			// openFileDialog
			// 
			this.openFileDialog.DefaultExt = "*.*";
			this.openFileDialog.Filter = "All files (*.*) | *.*";
			// 
			// FormAuthorization
			// 
			this.AcceptButton = this.SendButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.AbortButton;
			this.ClientSize = new System.Drawing.Size(254, 96);
			this.Controls.Add(this.AuthorizationPanel);
			this.Controls.Add(this.AbortButton);
			this.Controls.Add(this.SendButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "FormAuthorization";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Authorization";
			this.AuthorizationPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void Authorization_CheckedChanged(object sender, System.EventArgs e)
		{
		}

		private void BrowseButton_Click(object sender, System.EventArgs e)
		{
		}

		private void SerialNumberEdit_TextChanged(object sender, System.EventArgs e)
		{
		}

		private void SendButton_Click(object sender, System.EventArgs e)
		{
			// The as cast yields null when the dialog has no MDI parent or the parent is not an
			// MDIForm, and in that case the handler does nothing.
			MDIForm owner = MdiParent as MDIForm;
			if(owner != null)
			{
				if(owner.ReceiverType == RT.RECEIVER_P300A_OEMV)
				{
				}
				else if(owner.ReceiverType == RT.RECEIVER_P300B)
				{
				}
			}
		}

	}
}
