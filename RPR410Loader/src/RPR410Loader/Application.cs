/*
 * Console entry point. It prints the banner and the support DLL version, builds a Manager, routes
 * the Manager's error, message and progress events to console handlers, runs it and, if the run
 * succeeds, prints its report. The exit code is the Manager's ErrorState, or -666 when an
 * exception escapes. Messages and errors go to standard output and progress lines to standard
 * error. Assembly and DLL version strings are parsed on first use and cached in static fields.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

using Raven.RPR410Loader.Engine;


namespace Raven.RPR410Loader {
  public class Application {

#region Entry Point :

    [STAThread]
    public static int Main( string[] commandLine ) {
      try {
        Console.WriteLine( "{0} - {1}", AssemblyName, AssemblyVersion );
        Console.WriteLine( "Support DLL - {0}", DllVersion );
        Console.WriteLine( "Copyright Raven Ind., Inc. 2006" );
        Console.WriteLine();

        // engine must be assigned before any handler fires, because the message and progress
        // handlers read it without a null check.
        engine                         = new Manager();
        engine.CommandLine             = commandLine;
        engine.ErrorEvent              = new Core.ErrorDelegate( OnError );
        engine.ProgressInitializeEvent = new WelteRex.ProgressInitializeDelegate( OnProgressInitialize );
        engine.ProgressUpdateEvent     = new WelteRex.ProgressUpdateDelegate( OnProgressUpdate );
        engine.MessageClearEvent       = new WelteRex.MessageClearDelegate( OnMessageClear );
        engine.MessageEvent            = new WelteRex.MessageDelegate( OnMessage );
        engine.TextOutput              = Console.Out;

        if( engine.Run() ) {
          Console.WriteLine();
          engine.Report();
        }
      } catch( Exception exception ) {
        Console.Error.WriteLine();
        // Prints the message of every exception in the InnerException chain, adding a
        // port-settings hint after each ComPortException.
        for( Exception current = exception; current != null; current = current.InnerException ) {
          OnError( String.Format( "{0}", current.Message ) );
          if( current is Raven.Com.ComPortException ) {
            OnError( "Please verify that the COM port settings are correct.  Please insure" );
            OnError( "that no other applications are currently using the same COM port." );
          }
        }
        return -666;
      }

      // Also reached when Run returns false; Help and Details stop Run without setting ErrorState,
      // so they exit with 0.
      return engine.ErrorState;
    }

#endregion




#region Public Properties :

    public static string AssemblyName {
      get {
        if( assemblyName == null ) {
          SetAssemblyInformation();
        }
        return assemblyName;
      }
    }

    public static string AssemblyVersion {
      get {
        if( assemblyVersion == null ) {
          SetAssemblyInformation();
        }
        return assemblyVersion;
      }
    }

    public static string DllVersion {
      get {
        if( dllVersion == null ) {
          Regex exp   = new Regex( @"\s*(?<version>([^.]*\.){3}\S*)" );
          Match match = exp.Match( WelteRex.DllVersion() );
          if( match.Success ) {
            dllVersion = match.Groups[ "version" ].Value;
          }
        }
        return dllVersion;
      }
    }

#endregion




#region Private Methods :

    private static void OnError( string message ) {
      // Also called from Main's catch block, where engine may still be null. When messages are
      // turned off, those exception messages are suppressed too.
      if( ( engine == null ) || engine.ShowMessages ) {
        Console.WriteLine( "Error:  {0}", message );
        Console.Out.Flush();
      }
    }

    private static void OnMessageClear() {
      if( engine.ShowMessages ) {
        Console.WriteLine( "Message Clear" );
        Console.Out.Flush();
      }
    }

    private static void OnMessage( string message ) {
      if( engine.ShowMessages ) {
        Console.WriteLine( "Message:  {0}", message );
        Console.Out.Flush();
      }
    }

    private static void OnProgressInitialize( int max ) {
      if( engine.ShowProgressBar ) {
        Console.Error.WriteLine( "Progress Bar Max:  {0}", max );
        Console.Error.Flush();
      }
    }

    private static void OnProgressUpdate( int position ) {
      if( engine.ShowProgressBar ) {
        Console.Error.WriteLine( "Progress Bar Update:  {0}", position );
        Console.Error.Flush();
      }
    }

    private static void SetAssemblyInformation() {
      Regex exp   = new Regex( @"\s*(?<name>[^,]+),\s*[^=]+=(?<version>[^,]+)" );
      Match match = exp.Match( Assembly.GetExecutingAssembly().FullName );

      if( match.Success ) {
        assemblyName    = match.Groups[ "name" ].Value;
        assemblyVersion = match.Groups[ "version" ].Value;
        int index       = assemblyVersion.LastIndexOf( "." );
        assemblyVersion = assemblyVersion.Remove( index, assemblyVersion.Length - index );
      } else {
        assemblyName    = Assembly.GetExecutingAssembly().FullName;
        assemblyVersion = String.Empty;
      }
    }

    [Conditional( "DEBUG" )]
    private static void WaitForExit() {
      Console.WriteLine( "\nPress any key to exit the program." );
      ConIo.WaitForKey();
      ConIo.GetChar();
    }

#endregion




#region Private Variables :

    private static string  assemblyName;
    private static string  assemblyVersion;
    private static string  dllVersion;
    private static Manager engine;

#endregion
  }
}
