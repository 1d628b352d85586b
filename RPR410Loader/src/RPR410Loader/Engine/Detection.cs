/*
 * Finds the serial port and baud rate that the hardware answers on, reads its serial number and
 * collects its installed file versions, all through core.Port. Each probe opens the port, stops
 * logging with _StopLogs and keeps requesting the versiona log. A MessageTrap gathers messages
 * that start with '#' and end at a line break, and each one is tested against a regular
 * expression. AutoDetect steps through port numbers and calls _FindBaud, which steps through baud
 * values and calls FindSerialNumber. The doProgressBar field stops that inner call from resetting
 * the outer progress bar.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Raven.Com;

namespace Raven.RPR410Loader.Engine
{
	/// <summary>Provides additional functionality required to autodetect COM port and connection baud rate.</summary>
	internal sealed class Detection
	{
		/// <summary>Instantiate a Detection.</summary>
		public Detection( Core core )
		{
			this.core = core;
		}


		/// <summary>Detect the connection baud.</summary>
		public bool AutoBaud()
		{
			Port port = core.Port;

			try {
				core.Message( "Autodbaud" );
				// Passing true makes an unavailable port throw ComPortException instead of
				// returning false.
				return _FindBaud( true );
			}
			catch ( Exception e ) {
				port.Close();
				throw new ApplicationException( "Autobaud failed.", e );
			}
		}
		/// <summary>Detect the port and the connection baud.</summary>
		public bool AutoDetect()
		{
			Port port = core.Port;

			try {
				core.Message( "Autodetect" );

				// Ports 1 to 99 are tried in turn. The first port whose baud search finds a serial
				// number ends the scan, with port.Number and port.Baud left set.
				for ( int number = 1; number < 100; number++ ) {
					port.Number = number;
					try {
						if ( _FindBaud( false ) ) return true;
					}
					catch ( Exception e ) {
						// A port that cannot be opened is reported and skipped. Any other error
						// ends the scan and is wrapped by the outer catch.
						if ( ComPortException.HasComPortException( e ) ) {
							core.Error( "The COM port \"{0}\" could not be opened.", port.Name );
						}
						else throw e;
					}
				}
			}
			catch ( Exception e ) {
				port.Close();
				throw new ApplicationException( "Autodetect failed.", e );
			}

			return false;
		}
		/// <summary>Find the serial number on the selected port and update the serial number.</summary>
		public bool AutoSerialNumber()
		{
			try {
				core.Message( "Searching for Serial Number." );

				if ( FindSerialNumber() ) {
					core.Message( "Serial Number detected as \"{0}\".", core.SerialNumber );
					return true;
				}
				else core.Error( "Serial Number was not found." );
			}
			catch ( Exception e ) {
				throw new ApplicationException( "Search for Serial Number failed", e );
			}

			return false;
		}
		/// <summary>Find the versions of the current files installed in the hardware.</summary>
		public bool FindFileVersions()
		{
			Port port = core.Port;
			byte[] buffer = new byte[ 1024 ];
			MessageTrap trap = new MessageTrap();
			trap.StartCharacters.Add( '#' );
			trap.EndCharacters.Add( '\r' );
			trap.EndCharacters.Add( '\n' );
			string message;

			// Each repetition of the last group captures one file name and its version. .NET keeps
			// every repetition in Group.Captures, so files[i] and versions[i] come from the same
			// entry.
			Regex messageFormat = new Regex( @"#VERSIONA(,[^,]*){9};(?<count>\d+)(,[^,]*,(?<data>""(?<file>[^""]*)""(,[^,]*){2},""(?<version>[^""]*)"")(,[^,]*){3})+" );
			Match match = Match.Empty;

			try {
				core.Message( "Searching for current file versions." );
				core.ProgressInitialize( 25 );
				port.Open();
				_StopLogs( port );
				// Earlier entries are cleared because Hashtable.Add throws on a key already
				// present, and keys are compared without regard to case.
				core.EraseVersions();

				// Up to 25 requests are made. After each one, reading goes on up to 12 more times,
				// 10 ms apart, as long as data keeps arriving.
				for ( int log = 0; log < 25; log++ ) {
					core.ProgressUpdate( log );
					port.Write( "log versiona\r\n" );
					Thread.Sleep( 370 );
					int byteCount = port.Read( buffer, 1024 );
					for ( int count = 0; count < 12 && byteCount > 0; count++ ) {
						int index = 0;
						while ( index < byteCount ) {
							// Process resumes at index and returns where it stopped. A non-empty
							// ToString means a whole message is ready to test.
							index = trap.Process( buffer, byteCount, index );
							message = trap.ToString();
							if ( message.Length > 0 ) {
								// A message that does not match is dropped with Reset, so the next
								// message starts from empty.
								match = messageFormat.Match( message );
								if ( match.Success ) {
									CaptureCollection files = match.Groups[ "file" ].Captures;
									CaptureCollection versions = match.Groups[ "version" ].Captures;
									for ( int version = 0; version < files.Count; version++ ) {
										core.AddVersion( files[ version ].Value, versions[ version ].Value  );
									}
									port.Close();
									core.Message( "Version information was found." );
									core.ProgressUpdate( 15 );
									return true;
								}
								else trap.Reset();
							}
						}
						Thread.Sleep( 10 );
						byteCount = port.Read( buffer, 1024 );
					}
				}
				core.ProgressUpdate( 25 );
				port.Close();
			}
			catch ( Exception e ) {
				port.Close();
				throw new ApplicationException( string.Format( "FindSerialNumber failed on port {0} at baud {1}.", port.Name, (int)port.Baud ), e );
			}

			core.Error( "Version information was not found." );
			return false;
		}
		/// <summary>Send the version command to find the serial number and update it.</summary>
		public bool FindSerialNumber()
		{
			Port port = core.Port;
			byte[] buffer = new byte[ 1024 ];
			MessageTrap trap = new MessageTrap();
			trap.StartCharacters.Add( '#' );
			trap.EndCharacters.Add( '\r' );
			trap.EndCharacters.Add( '\n' );
			string message;

			// The pattern finds GPSCARD after the VERSIONA header, skips one quoted field and
			// captures the next quoted word. In ...GPSCARD,"X","AB123"... the serial number is
			// AB123.
			Regex messageFormat = new Regex( @"#VERSIONA.*(?=GPSCARD)GPSCARD,\s*""[^""]*"",""(?<serial>\w*)""", RegexOptions.IgnoreCase );
			Match match = Match.Empty;

			try {
				port.Open();
				_StopLogs( port );
				// This is skipped while _FindBaud drives its own bar across the baud values.
				if ( doProgressBar ) core.ProgressInitialize( 10 );

				// Up to 10 requests are made. Each waits 425 ms and then reads up to 20 more
				// times, 10 ms apart, while data arrives.
				for ( int log = 0; log < 10; log++ ) {
					if ( doProgressBar ) core.ProgressUpdate( log );
					port.Write( "log versiona\r\n" );
					Thread.Sleep( 425 );
					int byteCount = port.Read( buffer, 1024 );
					for ( int count = 0; count < 20 && byteCount > 0; count++ ) {
						int index = 0;
						while ( index < byteCount ) {
							index = trap.Process( buffer, byteCount, index );
							message = trap.ToString();
							if ( message.Length > 0 ) {
								match = messageFormat.Match( message );
								if ( match.Success ) {
									core.SerialNumber = match.Groups[ "serial" ].Value;
									// The port is closed before returning so the next probe can
									// open it again.
									port.Close();
									return true;
								}
								else trap.Reset();
							}
						}
						Thread.Sleep( 10 );
						byteCount = port.Read( buffer, 1024 );
					}
				}
				if ( doProgressBar ) core.ProgressUpdate( 10 );
				port.Close();
			}
			catch ( Exception e ) {
				port.Close();
				throw new ApplicationException( string.Format( "FindSerialNumber failed on port {0} at baud {1}.", port.Name, (int)port.Baud ), e );
			}

			return false;
		}


		/// <summary>Detect the connection baud on the current port.</summary>
		private bool _FindBaud( bool doAvailabilityException )
		{
			Port port = core.Port;

			if ( port.IsAvailable ) {
				core.Message( "Found available port at \"{0}\".", port.Name );
				// Baud values are tried from the last enum member back to the first: index 1 reads
				// position Length-1 and index Length reads position 0.
				Array bauds = Enum.GetValues( typeof( Baud ) );
				core.ProgressInitialize( bauds.Length );
				// The flag is turned off so FindSerialNumber leaves this bar alone. It is set back
				// on at both normal exits.
				doProgressBar = false;
				for ( int index = 1; index <= bauds.Length; index++ ) {
					core.ProgressUpdate( index );
					port.Baud = (Baud)bauds.GetValue( bauds.Length - index ); // most uncommon is loaded last but used first
					if ( FindSerialNumber() ) {
						core.ProgressUpdate( bauds.Length );
						core.Message( "Found port baud rate of {0}.", (int)port.Baud );
						doProgressBar = true;
						return true; // found
					}
				}
				core.Error( "No baud found port at \"{0}\".", port.Name );
			}
			else if ( doAvailabilityException ) throw new ComPortException( string.Format( "The COM port \"{0}\" is not available.", port.Name ) );

			// This line is also reached for an unavailable port when no exception was asked for,
			// which lets AutoDetect move on to the next port.
			doProgressBar = true;

			return false;
		}
		/// <summary>Send commands to stop all logs.</summary>
		private void _StopLogs( Port port )
		{
			// The leading line break ends any pending input before unlogall. The specific unlog
			// commands follow in small batches with growing pauses.
			port.Write( "\r\nunlogall\r\n" );
			Thread.Sleep( 50 );
			port.Write( "unlog gpalm\r\n" );
			port.Write( "unlog gpgga\r\n" );
			port.Write( "unlog gpggartk\r\n" );
			Thread.Sleep( 100 );
			port.Write( "unlog gpgll\r\n" );
			port.Write( "unlog gpgrs\r\n" );
			port.Write( "unlog gpgsa\r\n" );
			Thread.Sleep( 150 );
			port.Write( "unlog gpgst\r\n" );
			port.Write( "unlog gpgsv\r\n" );
			port.Write( "unlog gprmc\r\n" );
			Thread.Sleep( 200 );
			port.Write( "unlog gpvtg\r\n" );
			port.Write( "unlog gpzda\r\n" );
			Thread.Sleep( 250 );
		}


		/// <summary>Provides the core functionality for this class.</summary>
		private Core core;
		/// <summary>Do the bar uses the progress bar.</summary>
		private bool doProgressBar = true;
	}
}
