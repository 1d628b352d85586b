/*
 * Turns the command-line array into a queue of commands to run, and applies some settings to Core
 * directly while parsing. Parse is a state machine. Each argument is first read as whatever is
 * awaited: a command word, a number or text. It is then handled by the pending command, which
 * either consumes the value or, when nothing is pending, dispatches the newly read command. Port,
 * bauds, auth code, no-messages and progress-bar settings change Core at once. Actions are queued
 * in the SortedList that GetCommandList returns after Parse.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;


namespace Raven.RPR410Loader.Engine{
  internal sealed class Parser {

#region Constructor :

    /// <summary>
    /// Class constructor
    /// </summary>
    public Parser( Core core ) {
      this.core = core;
    }

#endregion



#region Static Constructor :

    /// <summary>
    /// Static class constructor that fills the static parser table
    /// </summary>
    static Parser() {
      // Keys compare case-insensitively, so "-PORT" and "-port" both map to Command.Port.
      parseTable = new Hashtable( 0, CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default );
      parseTable.Add( "authcode",        Command.AuthCode        );
      parseTable.Add( "authorize",       Command.Authorize       );
      parseTable.Add( "autobaud",        Command.AutoBaud        );
      parseTable.Add( "autodetect",      Command.AutoDetect      );
      parseTable.Add( "codefile",        Command.CodeFile        );
      parseTable.Add( "connectionbaud",  Command.ConnectionBaud  );
      parseTable.Add( "details",         Command.Details         );
      parseTable.Add( "downloadbaud",    Command.DownloadBaud    );
      parseTable.Add( "downloadfile",    Command.DownloadFile    );
      parseTable.Add( "help",            Command.Help            );
      parseTable.Add( "installlist",     Command.InstallList     );
      parseTable.Add( "load",            Command.Load            );
      parseTable.Add( "nomessages",      Command.NoMessages      );
      parseTable.Add( "port",            Command.Port            );
      parseTable.Add( "progressbar",     Command.ProgressBar     );
      parseTable.Add( "save",            Command.Save            );
      parseTable.Add( "serialnumber",    Command.SerialNumber    );
      parseTable.Add( "version",         Command.Version         );
    }
#endregion



#region Public Methods :

    public SortedList GetCommandList() {
      return commandList;
    }

    public void Parse() {
      Command        command       = Command.Searching;
      Needs          needs         = Needs.Command;
      // Strips one optional leading '-' or '/', so "/port", "-port" and "port" all name the same
      // command.
      Regex          commandFilter = new Regex( @"[-\//]?(?<command>.+)" );
      // Removes surrounding double quotes, so a quoted "a b.hex" yields a b.hex. An argument made
      // only of quotes matches nothing and gives empty text.
      Regex          textFilter    = new Regex( @"(^(\"")(?<text>[^\""]+)(\"")$)|(?<text>[^\""]+)" );
      Match          match;
      object         obj;
      Command        transition    = Command.Help;
      int            number        = 0;
      string         text          = String.Empty;

      // Check for empty command-line, which defaults into the Help command.

      commandList = new SortedList();
      if( commandLine.Length == 0 ) {
        commandList.Add( Command.Help, null );        // Return a list with just the help command.
        return;
      }

      // Proceed with parsing, first through the command list then through the possible parameters.

      foreach( string item in commandLine ) {
        switch( needs ) {
          case Needs.Command    :
            match = commandFilter.Match( item );
            obj = match.Groups[ "command" ].Value;
            if( parseTable.Contains( obj ) ) {
              transition = ( Command ) parseTable[ obj ];
            } else {
              // An unknown word with nothing pending queues Help. After a pending command such as
              // -details, Details for that command is queued as well. Parsing stops here either
              // way.
              if( command == Command.Searching ) {
                core.Error( "The argument \"{0}\" does not contain a valid command.", item );
                commandList[ Command.Help ] = null;    // Return a blanket Help command.
              } else {
                core.Error( "The argument \"-{0} {1}\" does not contain a valid command.", command.ToString().ToLower(), obj );
                commandList[ Command.Details ] = command;
                commandList[ Command.Help ] = null;
              }
              return;
            }
            break;

          case Needs.Number  :
            try {
              // Worked example "-port 3": the first item sets transition to Port, and the
              // Searching branch sets command to Port and needs to Number. This second item parses
              // 3, and the Port case applies it.
              number = Int32.Parse( item );
            } catch {
              core.Error( "The argument \"-{0} {1}\" does not contain a valid number.", command.ToString().ToLower(), item );
              commandList[ Command.Details ] = command;
              return;
            }
            break;

          case Needs.Text    :
            match = textFilter.Match( item );
            text  = match.Groups[ "text" ].Value;
            break;

        }   // switch( needs ) {...

        switch( command ) {
          case Command.AuthCode       :
            core.Authorization = text;
            command = Command.Searching;
            needs   = Needs.Command;
            break;

          case Command.CodeFile       :
          case Command.Load           :
          case Command.DownloadFile   :
          case Command.InstallList    :
          case Command.Save           :
            // Indexer assignment overwrites, so a repeated command keeps only its last argument.
            commandList[ command ] = text;
            command = Command.Searching;
            needs   = Needs.Command;
            break;

          case Command.ConnectionBaud :
            core.Port.Baud = ( Raven.Com.Baud ) number;
            command = Command.Searching;
            needs   = Needs.Command;
            break;

          case Command.DownloadBaud   :
            core.DownloadBaud = ( Raven.Com.Baud ) number;
            command = Command.Searching;
            needs   = Needs.Command;
            break;

          // This case ends parsing, so any arguments after "-details <command>" are ignored.
          case Command.Details        :
            commandList[ Command.Details ] = transition;
            command = Command.Searching;
            needs   = Needs.Command;
            return;

          case Command.Port           :
            core.Port.Number = number;
            command = Command.Searching;
            needs   = Needs.Command;
            break;

          // Commands without arguments are queued or applied here. Commands that need an argument
          // only set command and needs here, and the next item completes them.
          case Command.Searching      :
            switch( transition ) {
              case Command.AutoBaud    :
              case Command.AutoDetect  :
              case Command.Authorize   :
              case Command.Help        :
              case Command.SerialNumber:
              case Command.Version     :
                commandList[ transition ] = null;
                break;

              case Command.ConnectionBaud   :
              case Command.DownloadBaud     :
              case Command.Port             :
                needs   = Needs.Number;
                command = transition;
                break;

              case Command.AuthCode     :
              case Command.CodeFile     :
              case Command.Load         :
              case Command.DownloadFile :
              case Command.InstallList  :
              case Command.Save         :
                needs   = Needs.Text;
                command = transition;
                break;

              case Command.Details      :
                needs   = Needs.Command;
                command = transition;
                break;

              case Command.NoMessages   :
                core.ShowMessages = false;
                break;

              case Command.ProgressBar  :
                core.ShowProgressBar = true;
                break;
            }
            break;

        }   // switch( command ) {...
        
      }   // foreach( string item in commandLine ) {...

      // If parsing ended in the middle of a command, register an incomplete command and use the Details command (to print
      //  help on the command in progress)

      if( command != Command.Searching ) {
        // For example, a command line ending in "-port" leaves command at Port, which queues
        // Details for the port command.
        core.Error( "The command line contained an incomplete \"-{0}\" command.", command.ToString().ToLower() );
        commandList[ Command.Details ] = command;
      }
    }

#endregion



#region Public Properties :

    public string[] CommandLine {
      get {
        return commandLine;
      }
      set {
        commandLine = value ;
      }
    }

#endregion



#region Private Types :

    private enum Needs {
      Command,
      Number,
      Text
    }

#endregion
    
    

#region Private Fields :

    private string[]  commandLine;
    private SortedList commandList = new SortedList( 0 );
    private Core       core;
    private static readonly Hashtable parseTable;

#endregion
  }
}
