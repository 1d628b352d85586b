using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Raven.DorsaTro
{
	internal sealed class FormAbout : Form
	{
		private PictureBox RavenImage;
		private PictureBox ReceiverLoaderImage;
		private Label ApplicationNameLabel;
		private Label VersionNameLabel;
		private Label CopyrightNameLabel;
		private Label ApplicationLabel;
		private Label VersionLabel;
		private Label CopyrightLabel;
		/// <summary>
		/// Stays null because InitializeComponent never assigns it, so the null check in Dispose
		/// skips it.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// All instances share these three fields, which are filled once before first use. An empty
		/// string means the attribute was not found.
		/// </summary>
		private static readonly string application;
		private static readonly string version;
		private static readonly string copyright;

		//-----------------------------------------------------------------------
		// Required designer constructor
		//-----------------------------------------------------------------------
		public FormAbout()
		{
			// This call must come first because it creates the labels assigned below, and those
			// fields are null until it runs.
			this.InitializeComponent();
			// Each test keeps the designer default when the assembly gave no value, so no label is
			// ever left blank.
			if ( FormAbout.application.Length > 0 )
				this.ApplicationLabel.Text = FormAbout.application;
			if ( FormAbout.version.Length > 0 )
				this.VersionLabel.Text = FormAbout.version;
			if ( FormAbout.copyright.Length > 0 )
				this.CopyrightLabel.Text = FormAbout.copyright;
		}

		//-----------------------------------------------------------------------
		// Static constructor
		//-----------------------------------------------------------------------
		static FormAbout()
		{
			// initialize the assembly attributes
			FormAbout.application = string.Empty;
			FormAbout.version     = string.Empty;
			FormAbout.copyright   = string.Empty;

			// get the assembly
			Assembly assembly = Assembly.GetExecutingAssembly();

			// get the assembly attributes
			object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute),true);
			if ( attributes.Length > 0 )
			{
				// Only the first matching attribute is used. The as-cast and null test leave the
				// field empty instead of throwing when the entry has another type.
				AssemblyTitleAttribute title = attributes[0] as AssemblyTitleAttribute;
				if ( title != null )
					FormAbout.application = title.Title;
			}
			// The version text comes from the file version attribute, not the assembly version,
			// and is read with the same first-entry and as-cast pattern as the title.
			attributes = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute),true);
			if ( attributes.Length > 0 )
			{
				AssemblyFileVersionAttribute ver = attributes[0] as AssemblyFileVersionAttribute;
				if ( ver != null )
				{
					FormAbout.version = ver.Version;
					// remove the last part of the version info
					int index = FormAbout.version.LastIndexOf(".");
					FormAbout.version = FormAbout.version.Remove(index,FormAbout.version.Length - index);
				}
			}
			attributes = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute),true);
			if ( attributes.Length > 0 )
			{
				AssemblyCopyrightAttribute cr = attributes[0] as AssemblyCopyrightAttribute;
				if ( cr != null )
					FormAbout.copyright = cr.Copyright;
			}
		}

		//-----------------------------------------------------------------------
		// Clean up any resources being used
		//-----------------------------------------------------------------------
		protected override void Dispose( bool disposing )
		{
			// Owned components are released only on an explicit dispose, not when called from
			// finalization.
			if ( disposing )
			{
				if (components != null) 
					components.Dispose();
			}
			// This runs whether disposing is true or false, so the base form always releases its
			// own resources.
			base.Dispose( disposing );
		}

		//-----------------------------------------------------------------------
		// Designer generated method - do not modify the contents of this method
		//-----------------------------------------------------------------------
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormAbout));
			this.RavenImage = new System.Windows.Forms.PictureBox();
			this.ReceiverLoaderImage = new System.Windows.Forms.PictureBox();
			this.ApplicationNameLabel = new System.Windows.Forms.Label();
			this.VersionNameLabel = new System.Windows.Forms.Label();
			this.CopyrightNameLabel = new System.Windows.Forms.Label();
			this.ApplicationLabel = new System.Windows.Forms.Label();
			this.VersionLabel = new System.Windows.Forms.Label();
			this.CopyrightLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// RavenImage
			// 
			this.RavenImage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.RavenImage.Image = ((System.Drawing.Image)(resources.GetObject("RavenImage.Image")));
			this.RavenImage.Location = new System.Drawing.Point(0, 0);
			this.RavenImage.Name = "RavenImage";
			this.RavenImage.Size = new System.Drawing.Size(322, 124);
			this.RavenImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.RavenImage.TabIndex = 0;
			this.RavenImage.TabStop = false;
			// 
			// ReceiverLoaderImage
			// 
			this.ReceiverLoaderImage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.ReceiverLoaderImage.Image = ((System.Drawing.Image)(resources.GetObject("ReceiverLoaderImage.Image")));
			this.ReceiverLoaderImage.Location = new System.Drawing.Point(28, 144);
			this.ReceiverLoaderImage.Name = "ReceiverLoaderImage";
			this.ReceiverLoaderImage.Size = new System.Drawing.Size(34, 34);
			this.ReceiverLoaderImage.TabIndex = 1;
			this.ReceiverLoaderImage.TabStop = false;
			// 
			// ApplicationNameLabel
			// 
			this.ApplicationNameLabel.AutoSize = true;
			this.ApplicationNameLabel.Location = new System.Drawing.Point(80, 136);
			this.ApplicationNameLabel.Name = "ApplicationNameLabel";
			this.ApplicationNameLabel.Size = new System.Drawing.Size(63, 16);
			this.ApplicationNameLabel.TabIndex = 2;
			this.ApplicationNameLabel.Text = "Application:";
			// 
			// VersionNameLabel
			// 
			this.VersionNameLabel.AutoSize = true;
			this.VersionNameLabel.Location = new System.Drawing.Point(80, 156);
			this.VersionNameLabel.Name = "VersionNameLabel";
			this.VersionNameLabel.Size = new System.Drawing.Size(46, 16);
			this.VersionNameLabel.TabIndex = 3;
			this.VersionNameLabel.Text = "Version:";
			// 
			// CopyrightNameLabel
			// 
			this.CopyrightNameLabel.AutoSize = true;
			this.CopyrightNameLabel.Location = new System.Drawing.Point(80, 176);
			this.CopyrightNameLabel.Name = "CopyrightNameLabel";
			this.CopyrightNameLabel.Size = new System.Drawing.Size(56, 16);
			this.CopyrightNameLabel.TabIndex = 4;
			this.CopyrightNameLabel.Text = "Copyright:";
			// 
			// ApplicationLabel
			// 
			this.ApplicationLabel.AutoSize = true;
			this.ApplicationLabel.Location = new System.Drawing.Point(152, 136);
			this.ApplicationLabel.Name = "ApplicationLabel";
			this.ApplicationLabel.Size = new System.Drawing.Size(87, 16);
			this.ApplicationLabel.TabIndex = 5;
			this.ApplicationLabel.Text = "Receiver Loader";
			// 
			// VersionLabel
			// 
			this.VersionLabel.AutoSize = true;
			this.VersionLabel.Location = new System.Drawing.Point(152, 156);
			this.VersionLabel.Name = "VersionLabel";
			this.VersionLabel.Size = new System.Drawing.Size(29, 16);
			this.VersionLabel.TabIndex = 6;
			this.VersionLabel.Text = "1.6.0";
			// 
			// CopyrightLabel
			// 
			this.CopyrightLabel.AutoSize = true;
			this.CopyrightLabel.Location = new System.Drawing.Point(152, 176);
			this.CopyrightLabel.Name = "CopyrightLabel";
			this.CopyrightLabel.Size = new System.Drawing.Size(111, 16);
			this.CopyrightLabel.TabIndex = 7;
			this.CopyrightLabel.Text = "Raven Ind., Inc. 2005";
			// 
			// FormAbout
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(322, 203);
			this.Controls.Add(this.CopyrightLabel);
			this.Controls.Add(this.VersionLabel);
			this.Controls.Add(this.ApplicationLabel);
			this.Controls.Add(this.CopyrightNameLabel);
			this.Controls.Add(this.VersionNameLabel);
			this.Controls.Add(this.ApplicationNameLabel);
			this.Controls.Add(this.ReceiverLoaderImage);
			this.Controls.Add(this.RavenImage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "FormAbout";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "About";
			this.ResumeLayout(false);
		}
	}
}
