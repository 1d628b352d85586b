/*
 * Flashes a file to the hardware. Download resets the unit over core.Port, then passes the file,
 * the authorization code, the port number and both baud rates to the WelteRex calls, and waits
 * while the unit restarts. LoadInstallList reads an XML install list into core.Parameters and
 * core.DownloadList.
 */
using System;
using System.IO;
using System.Threading;
using Raven.Com;
using Raven.XmlInstallList;

namespace Raven.RPR410Loader.Engine
{
	/// <summary>Provides the download of files to the hardware.</summary>
	internal sealed class Downloader
	{
		/// <summary>Instantiate a Downloader.</summary>
		public Downloader( Core core )
		{
			this.core = core;
		}


		/// <summary>Download the current file to the flash memory.</summary>
		public bool Download()
		{
			// A file that does not exist is reported before the port is touched.
			if ( !File.Exists( core.DownloadFile ) ) {
				core.Error( "The file \"{0}\" is not available for download.", core.DownloadFile );
				return false;
			}

			bool success = false;
			Port port = core.Port;
			try {
				// This opens and closes the port itself, so the port is closed again before its
				// number is passed to ConfigureComms.
				_SendReset();

				core.Message( "Downloading file \"{0}\"", core.DownloadFile );

				success = WelteRex.Initialize();
				// Callbacks are passed on only after Initialize succeeds, and only for events that
				// have handlers.
				if ( success  && core.ProgressInitializeEvent != null ) {
					core.ProgressInitializeEvent( 100 );
					WelteRex.SetProgressInitialize( core.ProgressInitializeEvent );
				}
				if ( success  && core.ProgressUpdateEvent != null ) WelteRex.SetProgressUpdate( core.ProgressUpdateEvent );
				if ( success  && core.MessageClearEvent != null ) WelteRex.SetMessageClear( core.MessageClearEvent );
				if ( success  && core.MessageEvent != null ) WelteRex.SetMessage( core.MessageEvent );
				// Each step runs only while every earlier step has succeeded, so the first false
				// skips the rest. The Baud values are cast to their numbers, the same numbers that
				// Report prints as baud rates.
				success = success  && WelteRex.ConfigureComms( (uint)port.Number, (uint)core.DownloadBaud, (uint)port.Baud );
				success = success  && WelteRex.EstablishLink( core.DownloadFile );
				success = success  && WelteRex.Download( core.DownloadFile, core.Authorization );
				success = success  && WelteRex.SendReset();
				WelteRex.Release();

				// wait for reset to occur
				if ( success ) {
					// This runs only after a successful reset: 64 updates 500 ms apart, about 32
					// seconds in all.
					core.ProgressInitialize( 64 );
					for ( int count = 0; count < 64; count++ ) {
						core.ProgressUpdate( count );
						Thread.Sleep( 500 ); // permit reset to occur
					}
				}
			}
			catch ( Exception e ) {
				throw new ApplicationException( string.Format( "Download failed on port {0} at baud {1} for file \"{2}\".", port.Name, (int)port.Baud, core.DownloadFile ), e );
			}
			finally {
				// This runs on every path, including when a step throws.
				WelteRex.Release();
			}

			if ( !success ) core.Error( "Download process failed to establish communication with hardware." );

			return success;
		}
		/// <summary>Load the install list to get all the files to download.</summary>
		public bool LoadInstallList()
		{
			try {
				InstallList installList = new InstallList();
				// When Load returns false, core is left unchanged and the method returns false
				// without writing an error message.
				if ( installList.Load( core.InstallList ) ) {
					this.core.Parameters = installList.ApplicationParameters;
					this.core.DownloadList = installList.GatherFiles(); 
					return true;
				}
			}
			catch ( Exception e ) {
				throw new ApplicationException( "Load InstalList failed.", e );
			}

			return false;
		}


		/// <summary>Send a reset command to the selected port.</summary>
		private void _SendReset()
		{
			Port port = core.Port;
			try {
				core.Message( "Application is sending RESET command to hardware." );
				port.Open();
				// These are the same stop commands as Detection._StopLogs, with shorter pauses.
				// After them, reset 4 is sent twice with pauses before the port closes.
				port.Write( "\r\nunlogall\r\n" );
				Thread.Sleep( 50 );
				port.Write( "unlog gpalm\r\n" );
				port.Write( "unlog gpgga\r\n" );
				port.Write( "unlog gpggartk\r\n" );
				Thread.Sleep( 100 );
				port.Write( "unlog gpgll\r\n" );
				port.Write( "unlog gpgrs\r\n" );
				port.Write( "unlog gpgsa\r\n" );
				Thread.Sleep( 100 );
				port.Write( "unlog gpgst\r\n" );
				port.Write( "unlog gpgsv\r\n" );
				port.Write( "unlog gprmc\r\n" );
				Thread.Sleep( 100 );
				port.Write( "unlog gpvtg\r\n" );
				port.Write( "unlog gpzda\r\n" );
				Thread.Sleep( 150 );
				core.Message( "If RESET fails to occur in 5 seconds, please toggle power manually." );
				port.Write( "reset 4\r\n" );
				Thread.Sleep( 250 );
				port.Write( "reset 4\r\n" );
				Thread.Sleep( 750 );
				port.Close();
			}
			catch ( Exception e ) {
				port.Close();
				throw new ApplicationException( "Reset failed.", e );
			}
		}


		/// <summary>Provides the core functionality for this class.</summary>
		private Core core;
	}
}
