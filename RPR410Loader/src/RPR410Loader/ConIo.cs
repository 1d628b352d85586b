/*
 * Blocking console keyboard input through the C runtime's _kbhit and _getch.
 */
using System.Runtime.InteropServices;
using System.Threading;


namespace Raven.RPR410Loader {
  internal struct ConIo {

#region Public Methods :

    public static char GetChar() {
      WaitForKey();
      return ( char ) GetKey();
    }

    /// <summary>
    /// Loops until a key listed in choices is pressed and returns it; an empty array returns '\0'
    /// without reading.
    /// </summary>
    public static char GetChar( char[] choices ) {
      char key       = '\0';
      bool searching = choices.Length > 0;

      while( searching ) {
        key = GetChar();
        foreach( char choice in choices ) {
          if( key == choice ) {
            searching = false;
            break;
          }
        }
      }
      return key;
    }

    public static bool IsKeyPressed() {
      return ( KeyboardHit() != 0 );
    }

    public static void WaitForKey() {
      // Polls with Sleep(0), which yields the rest of the time slice between checks.
      while( KeyboardHit() == 0 ) {
        Thread.Sleep( 0 );
      }
    }

#endregion




#region Private Methods :

    [DllImport( "msvcrt.dll", EntryPoint = "_kbhit" )]
    private static extern int KeyboardHit();

    [DllImport( "msvcrt.dll", EntryPoint = "_getch" )]
    private static extern int GetKey();

#endregion
  }
}
