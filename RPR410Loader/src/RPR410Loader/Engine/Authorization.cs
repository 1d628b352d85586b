/*
 * Sends an authorization code to the hardware over the shared serial port, and can look that code
 * up in a text file by serial number. Both methods use settings on the Core given to the
 * constructor: LoadCodeFile fills core.Authorization from core.CodeFile, and Authorize validates
 * that value, writes it to core.Port and waits for the hardware to reboot.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Raven.RPR410Loader.Engine
{
	/// <summary>Provides operation to manage authorization for hardware components.</summary>
	internal sealed class Authorization
	{
		/// <summary>Instantiate an Authorization.</summary>
		public Authorization( Core core )
		{
			this.core = core;
		}


		/// <summary>Send a authorization code to the hardware.</summary>
		public bool Authorize()
		{
			Raven.Com.Port port = core.Port;

			try {
				core.Message( "Sending Authorization" );

				// An empty code is rejected here, before the port is opened, so nothing is written
				// to the hardware.
				if ( core.Authorization.Length == 0 ) {
					core.Error( "The authorization command requires an authorization code." );
					return false;
				}

				Regex codeFormat = new Regex( @"\""?(?<code>([0-9a-fA-F]{4} ){5}[^""]+)\""?", RegexOptions.IgnoreCase );
				// The code must start with five groups of four hex digits, each followed by a
				// space, and then any text up to an optional closing quote. First, commas with the
				// blanks around them and runs of whitespace are each turned into a single space,
				// so "0A1B, 2C3D,4E5F 6A7B 8C9D,XY" becomes 0A1B 2C3D 4E5F 6A7B 8C9D XY.
				Group code = codeFormat.Match( Regex.Replace( core.Authorization, @"(\s*,\s*)|\s+", " " ) ).Groups[ "code" ];
				string authorizationCode;
				if ( code.Success ) authorizationCode = code.Value;
				else {
					core.Error( "The authorization code contained invalid text \"{0}\".", core.Authorization );
					return false;
				}

				port.Open();

				core.Message( "Sending authorizaton code \"{0}\"", authorizationCode );
				// The command is sent twice with pauses between. The leading line break starts the
				// first copy on a fresh line.
				port.Write( string.Format( "\r\nauth add {0}\r\n", authorizationCode ) );
				Thread.Sleep( 400 );
				port.Write( string.Format( "auth add {0}\r\n", authorizationCode ) );
				Thread.Sleep( 600 );
				port.Close();

				core.Message( "The authorizaton code was sent." );
				core.Message( "Please wait for the hardware to reboot." );
				// 64 steps 500 ms apart hold the method for about 32 seconds.
				core.ProgressInitialize( 64 );
				for ( int count = 0; count < 64; count++ ) {
					core.ProgressUpdate( count );
					Thread.Sleep( 500 );
				}
			}
			catch ( Exception e ) {
				port.Close();
				throw new ApplicationException( string.Format( "Authorization failed on port {0} at baud {1}.", port.Name, (int)port.Baud ), e );
			}

			return true;
		}
		/// <summary>Load the optional authorization code file.</summary>
		public bool LoadCodeFile()
		{
			try {
				core.Message( "Loading Code File \"{0}\"", core.CodeFile );

				if ( !File.Exists( core.CodeFile ) ) {
					core.Error( "Could not find code file \"{0}\".", core.CodeFile );
					return false;
				}

				// This is cleared first, so a code set earlier is lost even when no line in the
				// file matches.
				core.Authorization = string.Empty;

				if ( core.SerialNumber.Length > 0 ) {
					// The pattern matches the serial number, skips one more token and takes the
					// token after it as the code. With serial SN42, the line "SN42 RPR410
					// ABCD-1234" gives ABCD-1234. Only the first matching line is used.
					Regex serialFormat = new Regex( string.Format( @"\s*{0}\s*\S+\s*(?<code>\S+)\s*", core.SerialNumber ) );

					using ( StreamReader reader = new StreamReader( core.CodeFile ) ) {
						for ( string text = reader.ReadLine(); text != null; text = reader.ReadLine() ) {
							Match match = serialFormat.Match( text );
							if ( match.Success ) {
								core.Authorization = match.Groups[ "code" ].Value.Trim();
								break;
							}
						}
					}
				}
			}
			catch ( Exception e ) {
				throw new ApplicationException( string.Format( "Failed to load the code file: \"{0}\".", core.CodeFile ), e );
			}

			if ( core.Authorization.Length > 0 ) {
				core.Message( "Authorization code was found in the file." );
				return true;
			}
			else {
				core.Error( "Authorization code was not found in the file." );
				return false;
			}
		}


		/// <summary>Provides the core functionality for this class.</summary>
		private Core core;
	}
}
