/*
 * Runs the loader's commands. Parser turns the command line into a SortedList keyed by Command,
 * and Run executes each entry by delegating to Authorization, Detection, Downloader, Help or
 * Persistence, all of which share one Core holding port, file and message state. Set CommandLine
 * and the event and output properties before calling Run. An install list can supply further
 * command-line text, which Run parses and executes recursively before downloading the list's
 * files.
 */
using System;
using System.Collections;
using System.IO;
using Raven.XmlInstallList;


namespace Raven.RPR410Loader.Engine {
  internal sealed class Manager {

#region Constructors :

    public Manager () {
      core          = new Core();
      authorization = new Authorization( core );
      detection     = new Detection( core );
      download      = new Downloader( core );
      help          = new Help();
      parser        = new Parser( core );
      persistence   = new Persistence( core );
    }

#endregion




#region Public Methods :

    public bool Run() {

      // Parse replaces the parser's list with a new object, so the list fetched next is not
      // disturbed by the recursive Run calls below.
      parser.Parse();

      SortedList list = parser.GetCommandList();

      // Entries run in ascending Command order, not in the order they were typed, and each key
      // appears only once. The first failing step stores its Command value in errorState and stops
      // the run.
      foreach( DictionaryEntry commands in list ) {
        switch( ( Command ) commands.Key ) {
          case Command.Authorize  :
            if( !authorization.Authorize() ) {
              errorState = ( int ) Command.Authorize;
              return false;
            }
            break;

          case Command.AutoBaud   :
            if( !detection.AutoBaud() ) {
              errorState = ( int ) Command.AutoBaud;
              return false;
            }
            break;

          case Command.AutoDetect :
            if( !detection.AutoDetect() ) {
              errorState = ( int ) Command.AutoDetect;
              return false;
            }
            break;


          case Command.CodeFile   :
            // Loading a code file needs the serial number. If Core has none yet, it is detected
            // first, and a failure there is reported as SerialNumber.
            if( core.SerialNumber.Length == 0 && !detection.AutoSerialNumber() ) {
              errorState = ( int ) Command.SerialNumber;
              return false;
            }
            core.CodeFile = ( string ) commands.Value;
            if( !authorization.LoadCodeFile() ) {
              errorState = ( int ) Command.CodeFile;
              return false;
            }
            break;

          case Command.Details    :
            help.Details( writer, ( Command ) commands.Value );
            return false;      // This is the blanket command - no one else is allowed.


          case Command.DownloadFile :
            core.DownloadFile = ( string ) commands.Value;
            if( !download.Download() ) {
              errorState = ( int ) Command.DownloadFile;
              return false;
            }
            break;

          case Command.Help       :
            help.Show( writer );
            return false;      // This is the blanket command - no one else is allowed.

          case Command.InstallList  :
            // Reads file versions when Core holds none, so the version comparison below has data
            // to use.
            if( core.VersionCount < 1 ) {             // We will need this, so get it if not done already.
              detection.FindFileVersions();
            }
            core.InstallList = ( string ) commands.Value;
            if( !download.LoadInstallList() ) {
              errorState = ( int ) Command.InstallList;
              return false;
            }
            // The list's Parameters string becomes the new command line. Run is skipped when that
            // line is empty, because an empty command line parses to Help and Run would then
            // return false.
            SetCommandLine( core.Parameters );
            if( ( CommandLine.Length == 0 ) || Run() ) {    // Hand inherited parameters.
     
              IFile[] files = core.DownloadList;
              foreach( IFile file in files ) {            // Each file in the list.
                IVariation[] variations = file.GatherVariations();
                // Only the first variation is used. It is skipped when Core reports the same
                // version already loaded; otherwise its own parameters are applied and its
                // Location is downloaded.
                if( variations.Length > 0 ) {             // Each variation of the file.
                  if( core.Version( file.Name ) == variations[ 0 ].Version ) {
                    core.Message( "The file \"{0}\", version \"{1}\", is already loaded.", file.Name, variations[ 0 ].Version );
                    core.Message( "The download of this file will be skipped." );
                  } else {
                    SetCommandLine( variations[ 0 ].Parameters );
                    if( ( CommandLine.Length == 0 ) || Run() ) {  // Hand inherited parameters.
                      core.DownloadFile = variations[ 0 ].Location;
                      if( !download.Download() ) {
                        errorState = ( int ) Command.InstallList;
                        return false;
                      }
                    } else {
                      // errorState is left as the nested Run set it.
                      return false;
                    }
                  }
                }
              }   // Each file in the list.
              
            } else {
              return false;
            }
            break;
        
          case Command.Load       :
            if( !persistence.LoadPortData( ( string ) commands.Value ) ) {
              errorState = ( int ) Command.Load;
              return false;
            }
            break;

          case Command.Save       :
            if( !persistence.SavePortData( ( string ) commands.Value ) ) {
              errorState = ( int ) Command.Save;
              return false;
            }
            break;

          case Command.SerialNumber :
            if( !detection.AutoSerialNumber() ) {
              errorState = ( int ) Command.SerialNumber;
              return false;
            }
            break;

          case Command.Version      :
            if( !detection.FindFileVersions() ) {
              errorState = ( int ) Command.Version;
              return false;
            }
            break;
        }
      }

      return true;
    }

    public void Report() {
      core.Report( writer );
    }

#endregion




#region Public Properties :

    public string[] CommandLine {
      get {
        return parser.CommandLine;
      }
      set {
        parser.CommandLine = value;
      }
    }

    public Core.ErrorDelegate ErrorEvent {
      set {
        core.ErrorEvent = value;
      }
    }

    public int ErrorState {
      get {
        return errorState;
      }
    }

    public WelteRex.MessageClearDelegate MessageClearEvent {
      set {
        core.MessageClearEvent = value;
      }
    }

    public WelteRex.MessageDelegate MessageEvent {
      set {
        core.MessageEvent = value;
      }
    }

    public WelteRex.ProgressInitializeDelegate ProgressInitializeEvent {
      set {
        core.ProgressInitializeEvent = value;
      }
    }

    public WelteRex.ProgressUpdateDelegate ProgressUpdateEvent {
      set {
        core.ProgressUpdateEvent = value;
      }
    }

    public bool ShowMessages {
      get {
        return core.ShowMessages;
      }
    }

    public bool ShowProgressBar {
      get {
        return core.ShowProgressBar;
      }
    }

    public TextWriter TextOutput {
      set {
        writer = value;
      }
    }
#endregion




#region Private Methods :

    /// <summary>
    /// Splits on whitespace but keeps a double-quoted run as one token, quotes included. For
    /// example, -port 3 -downloadfile "a b.hex" becomes four items, the last still quoted. Null or
    /// empty text gives an empty array.
    /// </summary>
    void SetCommandLine( string arguments ) {
      System.Text.RegularExpressions.Regex exp = new System.Text.RegularExpressions.Regex( @"(\s*(?<arg>(""[^""]*"")|\S+))*",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase );
      System.Text.RegularExpressions.Match match;
      System.Text.RegularExpressions.CaptureCollection captures;
      string[] commandLine = new string[ 0 ];

      if( ( arguments != null ) && ( arguments.Length > 0 ) ) {
        match = exp.Match( arguments );
        if( match.Success ) {
          captures = match.Groups[ "arg" ].Captures;
          if( captures != null ) {
            commandLine = new string[ captures.Count ];
            int index = 0;
            foreach( System.Text.RegularExpressions.Capture cap in captures ) {
              commandLine[ index ] = cap.Value ;
              ++index;
            }
          }
        }
      }

      parser.CommandLine = commandLine;
    }
#endregion




#region Private Variables :

    private Core          core;
    private Authorization authorization;
    private Detection     detection;
    private Downloader    download;
    private int           errorState = 0;
    private Help          help;
    private Parser        parser;
    private Persistence   persistence;
    private TextWriter    writer;

#endregion
  }
}
