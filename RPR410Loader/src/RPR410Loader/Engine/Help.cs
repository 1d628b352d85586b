/*
 * Writes the command-line help text. Show prints the whole command list, grouped into help, data
 * and functional commands, and Details prints the full description of one command. Details first
 * prints a centred title. One switch then writes the command's own lines and records its
 * placeholder name, and later switches add notes shared by groups of commands. The columns are
 * fixed: the option column is 26 characters wide, descriptions follow ": ", and continuation lines
 * are indented to line up under the descriptions.
 */
using System;
using System.IO;

namespace Raven.RPR410Loader.Engine
{
	/// <summary>Provides help functionality.</summary>
	internal sealed class Help
	{
		/// <summary>Write the details for the current command.</summary>
		public void Details( TextWriter writer, Command command )
		{
			// The enum name is upper-cased, so Command.AutoBaud gives "AUTOBAUD DETAILS".
			string title = string.Format( "{0} DETAILS", command.ToString().ToUpper() );
			// This builds a right-align format whose width puts the middle of the title near
			// column 27. For a 16-character title the width is 27 + 17 / 2 = 35, so 19 spaces come
			// before it. The doubled braces become single braces in the format.
			string titleFormat = string.Format( "{{0,{0}}}\n", 27 + ( 1 + title.Length ) / 2 );
			// The newline inside the format, plus the one from WriteLine, leaves a blank line
			// under the title.
			writer.WriteLine( titleFormat, title );

			// Only commands with a <CODE> or <FILENAME> argument set this, and these are exactly
			// the commands that receive the quoting note below.
			string parameter = string.Empty;
			// There is no default case, so a command not listed here gets only its title and any
			// shared notes.
			switch( command ) {
				case Command.AuthCode:
					// A line that starts with padding and ": " begins another note for the same
					// command. A line padded to 28 spaces continues the sentence above it.
					writer.WriteLine( "-authcode <CODE>          : Sets the authorization code to be used." );
					writer.WriteLine( "                          : The authorization code will be overriden if a" );
					writer.WriteLine( "                            valid -codefile is provided." );
					parameter = "CODE";
					break;
				case Command.Authorize:
					writer.WriteLine( "-authorize                : Send an authorization code to the unit." );
					writer.WriteLine( "                          : An authorization code must be supplied by the" );
					writer.WriteLine( "                            -authcode or -codefile command." );
					break;
				case Command.AutoBaud:
					writer.WriteLine( "-autobaud                 : Can be used to detect the connection baud on the" );
					writer.WriteLine( "                            selected or default port." );
					break;
				case Command.AutoDetect:
					writer.WriteLine( "-autodetect               : Can be used to detect the port and connection baud." );
					break;
				case Command.CodeFile:
					writer.WriteLine( "-codefile <FILENAME>      : Finds the authorization code in the file." );
					writer.WriteLine( "                          : The <FILENAME> must be a valid file name containing" );
					writer.WriteLine( "                            the authorization code for the current unit." );
					writer.WriteLine( "                          : This command will also perform the -serialnumber" );
					writer.WriteLine( "                            command, if it has not been explicitly included." );
					parameter = "FILENAME";
					break;
				case Command.ConnectionBaud:
					// No note about valid values is written here; the shared switch further down
					// adds the <BAUD> note for both baud commands.
					writer.WriteLine( "-connectionbaud <BAUD>    : Sets the baud rate to establish the connection." );
					writer.WriteLine( "                          : Autobaud and Autodetect will override the" );
					writer.WriteLine( "                            connection baud rate." );
					break;
				case Command.Details:
					writer.WriteLine( "-details <COMMAND>        : Displays detailed help for a command." );
					writer.WriteLine( "                          : The <COMMAND> must be a valid command." );
					break;
				case Command.DownloadBaud:
					writer.WriteLine( "-downloadbaud <BAUD>      : Sets the baud rate to be used during download." );
					break;
				case Command.DownloadFile:
					writer.WriteLine( "-downloadfile <FILENAME>  : Downloads the file to the hardware." );
					parameter = "FILENAME";
					break;
				case Command.Help:
					writer.WriteLine( "-help                     : Displays a list of the commands with brief" );
					writer.WriteLine( "                           descriptions." );
					break;
				case Command.InstallList:
					writer.WriteLine( "-installlist <FILENAME>   : Use the XML file to manage the download of" );
					writer.WriteLine( "                            multiple files." );
					parameter = "FILENAME";
					break;
				case Command.Load:
					writer.WriteLine( "-load <FILENAME>          : Load the port parameters from an XML file." );
					parameter = "FILENAME";
					break;
				case Command.NoMessages:
					writer.WriteLine( "-nomessages               : Optional parameter to squelch the messages." );
					writer.WriteLine( "                          : Messages provide extra text output during the" );
					writer.WriteLine( "                            processing of a given command." );
					break;
				case Command.Port:
					writer.WriteLine( "-port <NUMBER>            : Sets the COM port number." );
					writer.WriteLine( "                          : <NUMBER> should be a valid COM port number." );
					writer.WriteLine( "                          : Autodetect will override the port number." );
					break;
				case Command.ProgressBar:
					writer.WriteLine( "-progressbar              : Enable a message displaying a quantified progress." );
					writer.WriteLine( "                          : Some commands may not have a progress bar." );
					break;
				case Command.Save:
					writer.WriteLine( "-save <FILENAME>          : Save the port parameters to an XML file." );
					parameter = "FILENAME";
					break;
				case Command.SerialNumber:
					writer.WriteLine( "-serialnumber             : The unit will be queired for its serial number." );
					break;
				case Command.Version:
					writer.WriteLine( "-version                  : The unit will be queired for the versions of the" );
					writer.WriteLine( "                            currently installed files." );
					break;
			}

			// Adds the quoting note using the placeholder recorded above, for example <FILENAME>
			// for Command.Save.
			switch ( command ) {
				case Command.AuthCode:
				case Command.CodeFile:
				case Command.Load:
				case Command.DownloadFile:
				case Command.InstallList:
				case Command.Save:
					writer.WriteLine( "                          : The <{0}> may be surrounded in paranthesis,", parameter );
					writer.WriteLine( "                            '\"', when the <{0}> includes spaces.", parameter );
					break;
			}
			// This note is added only for AutoBaud and AutoDetect, the two commands that loop over
			// ports or baud rates.
			switch ( command ) {
				case Command.AutoBaud:
				case Command.AutoDetect:
					writer.WriteLine( "                          : Calling this command may cause a delay up to a" );
					writer.WriteLine( "                            couple minutes." );
					break;
			}

			// ConnectionBaud and DownloadBaud share one note about valid <BAUD> values.
			switch ( command ) {
				case Command.ConnectionBaud:
				case Command.DownloadBaud:
					writer.WriteLine( "                          : <BAUD> should be a valid COM port baud rate." );
					break;
			}
			// Details and Help both get the note that asking for help stops the other commands.
			switch ( command ) {
				case Command.Details:
				case Command.Help:
					writer.WriteLine( "                          : Requesting help will prevent the other commands" );
					writer.WriteLine( "                            from functioning." );
					break;
			}
			// Every command in this list also gets the -progressbar hint, so a command added to
			// the enum needs to be added here too if it reports progress.
			switch ( command ) {
				case Command.AutoBaud:
				case Command.AutoDetect:
				case Command.CodeFile:
				case Command.Load:
				case Command.SerialNumber:
				case Command.Version:
				case Command.Authorize:
				case Command.DownloadFile:
				case Command.InstallList:
				case Command.Save:
					writer.WriteLine( "                          : Use the -progressbar to display feedback." );
					break;
			}
		}
		/// <summary>Write the list of help for the application to the writer.</summary>
		public void Show( TextWriter writer )
		{
			// The headings are padded with 26 spaces so they begin in the description column.
			writer.WriteLine( "                          HELP COMMAND LIST" );
			// A newline at the end of a heading string adds a blank line after it.
			writer.WriteLine( "    The program may accept one or more of the following commands.\n" );
			writer.WriteLine( "                          HELP COMMANDS\n" );
			writer.WriteLine( "-details <COMMAND>        : Displays detailed help for a command." );
			writer.WriteLine( "-help                     : Displays this help text." );
			// Calls to WriteLine with no argument separate the three groups of commands.
			writer.WriteLine();
			writer.WriteLine( "                          DATA COMMANDS\n" );
			// Each entry repeats the first line of the matching Details text, with small wording
			// differences, so a change to a description belongs in both methods.
			writer.WriteLine( "-authcode <CODE>          : Sets the authorization code to be used." );
			writer.WriteLine( "-connectionbaud <BAUD>    : Sets the baud rate to establish the connection." );
			writer.WriteLine( "-downloadbaud <BAUD>      : Sets the baud rate to be used during download." );
			writer.WriteLine( "-nomessages               : Optional command to squelch the messages." );
			writer.WriteLine( "-port <NUMBER>            : Sets the COM port number." );
			writer.WriteLine( "-progressbar              : Enable a message displaying a quantified progress." );
			writer.WriteLine();
			writer.WriteLine( "                          FUNCTIONAL COMMANDS\n" );
			writer.WriteLine( "-authorize                : Send an authorization code to the unit." );
			writer.WriteLine( "-autobaud                 : Can be used to detect the connection baud on the" );
			writer.WriteLine( "                            selected or default." );
			writer.WriteLine( "-autodetect               : Can be used to detect the port and connection baud." );
			writer.WriteLine( "-codefile <FILENAME>      : Finds the authorization code in the file." );
			writer.WriteLine( "-downloadfile <FILENAME>  : Downloads the file to the hardware." );
			writer.WriteLine( "-installlist <FILENAME>   : Use the XML file to manage the download of" );
			writer.WriteLine( "                            multiple files." );
			writer.WriteLine( "-load <FILENAME>          : Load the port parameters from an XML file." );
			writer.WriteLine( "-save <FILENAME>          : Save the port parameters to an XML file." );
			writer.WriteLine( "-serialnumber             : The unit will be queired for its serial number." );
			writer.WriteLine( "-version                  : The unit will be queired for the versions of the" );
			writer.WriteLine( "                          : currently installed files." );
			writer.WriteLine();
			// The exit code is stated here only as text; nothing in this method sets it.
			writer.WriteLine( "                          PROGRAM EXIT" );
			writer.WriteLine( "                The exit state is zero on success." );
		}
	}
}
