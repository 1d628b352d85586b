using System;
using System.Collections;
using System.IO;
using Raven.Com;
using Raven.XmlInstallList;

namespace Raven.RPR410Loader.Engine
{
	/// <summary>Provides delegates for the feedback events.</summary>
	internal sealed class Core
	{
		/// <summary>Add the version to the list of file versions.</summary>
		public void AddVersion( string file, string version )
		{
			versions.Add( file, version );
		}
		/// <summary>Erase the current file versions.</summary>
		public void EraseVersions()
		{
			versions.Clear();
		}
		/// <summary>Send an error message for the feedback event to the user.</summary>
		public void Error( string format, params object[] args )
		{
			if ( ErrorEvent != null ) {
				if ( args.Length < 1 ) ErrorEvent( format );
				else ErrorEvent( string.Format( format, args ) );
			}
		}
		/// <summary>Send a message to the feedback event.</summary>
		public void Message( string format, params object[] args )
		{
			if ( MessageEvent != null ) {
				if ( args.Length < 1 ) MessageEvent( format );
				else MessageEvent( string.Format( format, args ) );
			}
		}
		/// <summary>Clear the messages.</summary>
		public void MessageClear()
		{
			if ( MessageClearEvent != null ) MessageClearEvent();
		}
		/// <summary>Initialize the progress bar.</summary>
		public void ProgressInitialize( int max )
		{
			if ( ProgressInitializeEvent != null ) ProgressInitializeEvent( max );
		}
		/// <summary>Set the progress bar position.</summary>
		public void ProgressUpdate( int position )
		{
			if ( ProgressUpdateEvent != null ) ProgressUpdateEvent( position );
		}
		/// <summary>Write the core parameters report to the writer.</summary>
		public void Report( TextWriter writer )
		{
			writer.WriteLine( "Port:             {0}", Port.Number );
			writer.WriteLine( "Connection Baud:  {0}", (int)Port.Baud );
			writer.WriteLine( "Download Baud:    {0}", (int)DownloadBaud );
			if ( SerialNumber.Length > 0 ) writer.WriteLine( "Serial Number:    {0}", SerialNumber );
			if ( this.Authorization.Length > 0 ) writer.WriteLine( "Authorization:    {0}", this.Authorization );
			foreach ( DictionaryEntry entry in versions ) {
				writer.WriteLine( "Version:          {0}, {1}", entry.Key, entry.Value );
			}
		}
		/// <summary>Get a file version by the file key.</summary>
		public string Version( string file )
		{
			return (string)versions[ file ];
		}


		/// <summary>A delegate for the ErrorEvent.</summary>
		public delegate void ErrorDelegate( string message );


		/// <summary>The event for error messages.</summary>
		public ErrorDelegate ErrorEvent;
		/// <summary>The event for clearing the messages.</summary>
		public WelteRex.MessageClearDelegate MessageClearEvent;
		/// <summary>The event for messages.</summary>
		public WelteRex.MessageDelegate MessageEvent;
		/// <summary>The event for initializing the progress bar.</summary>
		public WelteRex.ProgressInitializeDelegate ProgressInitializeEvent;
		/// <summary>The event for updating the progress bar.</summary>
		public WelteRex.ProgressUpdateDelegate ProgressUpdateEvent;


		/// <summary>The authorization code.</summary>
		public string Authorization
		{
			get { return authorization; }
			set
			{
				if ( value == null ) authorization = string.Empty;
				else authorization = value;
			}
		}
		/// <summary>Get and set the authorization code file.</summary>
		public string CodeFile
		{
			get { return codeFile; }
			set
			{
				if ( value == null ) codeFile = string.Empty;
				else codeFile = value;
			}
		}
		/// <summary>Get and set the download baud.</summary>
		public Baud DownloadBaud
		{
			get { return downloadBaud; }
			set { downloadBaud = value; }
		}
		/// <summary>Get and set the download file.</summary>
		public string DownloadFile
		{
			get { return downloadFile; }
			set
			{
				if ( value == null ) downloadFile = string.Empty;
				else downloadFile = value;
			}
		}
		/// <summary>Get and set the download list of files.</summary>
		public IFile[] DownloadList
		{
			get { return downloadList; }
			set { downloadList = value; }
		}
		/// <summary>The name of the install list file.</summary>
		public string InstallList
		{
			get { return installList; }
			set
			{
				if ( value == null ) installList = string.Empty;
				else installList = value;
			}
		}
		/// <summary>The application parameters required for some operating systems.</summary>
		public string Parameters
		{
			get { return parameters; }
			set { parameters = value; }
		}
		/// <summary>The port for serial communications with the hardware.</summary>
		public Port Port
		{
			get { return port; }
		}
		/// <summary>The serial number.</summary>
		public string SerialNumber
		{
			get { return serialNumber; }
			set
			{
				if ( value == null ) serialNumber = string.Empty;
				else serialNumber = value;
			}
		}
		/// <summary>Show messages use to provide feedback.</summary>
		public bool ShowMessages
		{
			get { return showMessages; }
			set { showMessages = value; }
		}
		/// <summary>Show progress bar to show the progress of an operation.</summary>
		public bool ShowProgressBar
		{
			get { return showProgressBar; }
			set { showProgressBar = value; }
		}
		/// <summary>The number of versions in the version table.</summary>
		public int VersionCount
		{
			get { return versions.Count; }
		}


		/// <summary>The authorization code sent to the hardware.</summary>
		private string authorization = string.Empty;
		/// <summary>The file to search for an authorization code containing an authorization code.</summary>
		private string codeFile = string.Empty;
		/// <summary>The baud rate used during download.</summary>
		private Baud downloadBaud = Baud._115200;
		/// <summary>The file to be downloaded.</summary>
		private string downloadFile = string.Empty;
		/// <summary>An array of files to download.</summary>
		private IFile[] downloadList = new IFile[ 0 ];
		/// <summary>File name of the install list file.</summary>
		private string installList = string.Empty;
		/// <summary>Application parameters required for some operating systems.</summary>
		private string parameters = string.Empty;
		/// <summary>The COM port to download to the flash file.</summary>
		private Port port = new Port();
		/// <summary>The serial number of the selected device.</summary>
		private string serialNumber = string.Empty;
		/// <summary>Whether messages are to be shown.</summary>
		private bool showMessages = true;
		/// <summary>Show the progress bar.</summary>
		private bool showProgressBar = false;
		/// <summary>Table of versions of the files with the keys being the file names.</summary>
		private Hashtable versions = new Hashtable( 5, CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default );
	}
}
