/*
 * Wraps a Win32 serial port handle that CreateFile opens for exclusive read and write. The name,
 * baud, data bits, parity and stop bits are stored in fields and applied only when Open runs, so
 * set them before Open; changes made while the port is open wait for the next Open. Open, Close,
 * Read and Write all lock on the instance to serialize use of the shared handle. Read and Write
 * throw ComPortException unless Open has succeeded. Static helpers build and check names of the
 * form "COM3:" and test whether a port can be opened right now.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;


namespace Raven.Com {
  internal class Port : IDisposable {

#region Constructor :

    /// <summary>
    /// Class constructor
    /// </summary>
    public Port() {
    }
#endregion



#region Destructor :

    /// <summary>
    /// Class destructor
    /// </summary>
    ~Port() {
      Dispose();
    }
#endregion
    
        
#region Static Methods :

    /// <summary>
    /// Opens the port exclusively (share mode 0) and closes the handle at once, so true only means
    /// nothing else held the port at that instant. A name that fails ValidateName throws
    /// ArgumentException.
    /// </summary>
    public static bool CheckAvailability( string name ) {
      if( !ValidateName( name ) ) {
        throw new ArgumentException( "The name parameter requires a valid COM port name." );
      }
      IntPtr hand = Win32.CreateFile( name, Win32.Access.Read | Win32.Access.Write, 0 , IntPtr.Zero, Win32.Mode.OpenExisting,
        Win32.Mode.Normal, IntPtr.Zero );
      if( hand != Win32.InvalidHandle ) {
        Win32.CloseHandle( hand );
        return true;
      }
      return false;
    }

    public static bool CheckAvailability( int portNumber ) {
      return CheckAvailability( CreateName( portNumber ) );
    }

    /// <summary>
    /// For example, 3 gives "COM3:" and 0 gives "COM0:"; only negative numbers are rejected.
    /// </summary>
    public static string CreateName( int portNumber ) {
      if( portNumber < 0 ) {
        throw new ArgumentOutOfRangeException( portNumber.GetType().FullName, "The parameter may not be negative." );
      }
      return String.Format( "COM{0}:", portNumber );
    }

    public static bool ValidateName( string name ) {
      if( name == null ) {
        return false;
      }
      // Requires "COM", one or more digits and a colon to appear in the name; null is rejected
      // before the pattern runs.
      Regex exp = new Regex( @"COM\d+:" );
      return exp.Match( name ).Success ;
    }

#endregion




#region Public Methods :

    /// <summary>
    /// Resetting the handle to InvalidHandle makes repeated calls do nothing and makes IsOpen
    /// report false.
    /// </summary>
    public void Close() {
      lock( this ) {
        if( handle != Win32.InvalidHandle ) {
          Win32.CloseHandle( handle );
          handle = Win32.InvalidHandle ;
        }
      }
    }
    
    public void Dispose() {
      if( !isDisposed ) {
        Close();
        isDisposed = true;
      }
    }

    public void Open() {
      // Lets pending finalizers run first, so an unreachable Port that still holds this device can
      // release it before the exclusive open below.
      GC.WaitForPendingFinalizers();
      // Releases any handle this instance already holds, so calling Open twice reopens the port
      // with the current settings.
      Close();
      
      Win32.Dcb         dcb;
      Win32.ComTimeouts timeouts;

      lock( this ) {
        handle = Win32.CreateFile( name, Win32.Access.Read | Win32.Access.Write, 0 , IntPtr.Zero, Win32.Mode.OpenExisting,
          Win32.Mode.Normal, IntPtr.Zero );
        if( handle == Win32.InvalidHandle ) {
          throw new ComPortException( String.Format( "Could not open COM port, error#={0}.", Win32.GetLastError() ) );
        }
        
        try {
          dcb = new Win32.Dcb();
          dcb.DcbLength = Marshal.SizeOf( dcb.GetType() );

          // Starting from the driver's current DCB keeps every field not assigned here at its
          // existing value.
          if( Win32.GetCommState( handle, ref dcb ) ) {
            dcb.Baud     = ( int ) baud;             // Force use of passed baud.
            dcb.IsBinary = true;
            dcb.DtrType  = Win32.Dtr.Disable;
            dcb.UseXoff  = true;                     // Use Xon/Xoff to flow control.
            dcb.RtsType  = Win32.Rts.Disable;  // Force use of Xon flow control.
            dcb.ByteSize = dataBits;
            dcb.Parity   = ( byte ) parity;
            dcb.StopBits = ( byte ) stopBits;
            if( !Win32.SetCommState( handle, ref dcb ) ) {
              throw new ComPortException( String.Format( "Could not set port settings, error#={0}.", Win32.GetLastError() ) );
            }
          } else {
            throw new ComPortException( String.Format( "Could not get port settings, error#={0}.", Win32.GetLastError() ) );
          }

          timeouts = new Win32.ComTimeouts();
          if( Win32.GetCommTimeouts( handle, ref timeouts ) ) {
            timeouts.ReadInterval    = uint.MaxValue;      // Return whenever a byte is ready.
            // With the interval at its maximum and both totals zero, ReadFile returns at once with
            // whatever bytes are buffered, possibly none.
            timeouts.ReadMultiplier  = 0;
            timeouts.ReadConstant    = 0;
            if( !Win32.SetCommTimeouts( handle, ref timeouts ) ) {
              throw new ComPortException( String.Format( "Could not set port timeouts, error#={0}.", Win32.GetLastError() ) );
            }
          } else {
            throw new ComPortException( String.Format( "Could not get port timeouts, error#={0}.", Win32.GetLastError() ) );
          }
        }
        catch( Exception exception ) {
          // Closing before the rethrow means a failed Open leaves IsOpen false instead of keeping
          // a half-configured handle.
          this.Close();
          throw exception ;
        }
      }
    }

    /// <summary>
    /// Returns how many bytes ReadFile placed at the start of bytes, which can be 0 when nothing
    /// has arrived. maxLength must not exceed bytes.Length.
    /// </summary>
    public int Read( byte[] bytes, int maxLength ) {
      if( ( bytes == null ) || ( bytes.Length < maxLength ) ) {
        throw new ArgumentException( "The bytes parameter is invalid." );
      }
      uint count = 0;

      lock( this ) {
        if( handle == Win32.InvalidHandle ) {
          throw new ComPortException( "A valid port is not open." );
        }
        if( !Win32.ReadFile( handle, bytes, ( uint ) maxLength, out count, IntPtr.Zero ) ) {
          throw new ComPortException( String.Format( "Could not read from COM port, error#={0}.", Win32.GetLastError() ) );
        }
      }
      return ( int ) count;
    }

    public string Read( int maxLength ) {
      if( maxLength < 0 ) {
        throw new ArgumentOutOfRangeException( maxLength.GetType().FullName, "The parameter may not be negative." );
      }
      byte[]        bytes   = new byte[ maxLength ];
      StringBuilder builder = new StringBuilder( maxLength );

      int count = Read( bytes, maxLength );
      for( int index = 0; index < count; ++index ) {
        builder.Append( ( char ) bytes[ index ] );
      }
      return builder.ToString();
    }

    public int Write( byte[] bytes, int count ) {
      if( ( bytes == null ) || ( bytes.Length < count ) ) {
        throw new ArgumentException( "The bytes parameter is invalid." );
      }
      uint writeCount = 0;

      lock( this ) {
        if( handle == Win32.InvalidHandle ) {
          throw new ComPortException( "A valid port is not open." );
        }
        if( !Win32.WriteFile( handle, bytes, ( uint ) count, out writeCount, IntPtr.Zero ) ) {
          throw new ComPortException( String.Format( "Could not write to COM port, error#={0}.", Win32.GetLastError() ) );
        }
      }
      return ( int ) writeCount;
    }
    
    public int Write( string text ) {
      if( text != null ) {
        int    count = text.Length;
        byte[] bytes;

        if( count > 0 ) {
          bytes = new byte[ count ];
          for( int index = 0; index < count; ++index ) {
            bytes[ index ] = ( byte ) text[ index ] ;
          }
          return Write( bytes, text.Length );
        }
      }
      return 0;
    }

#endregion




#region Public Properties :

    public Baud Baud {
      set {
        baud = value ;
      }
      get {
        return baud ;
      }
    }

    public byte DataBits {
      set {
        dataBits = value ;
      }
      get {
        return dataBits ;
      }
    }

    /// <summary>
    /// Returns false while this instance holds the port open; otherwise it probes with an exclusive
    /// open through CheckAvailability.
    /// </summary>
    public bool IsAvailable {
      get {
        if( IsOpen ) {
          return false;
        } 
        return CheckAvailability( name );
      }
    }

    public bool IsOpen {
      get {
        return ( handle != Win32.InvalidHandle );
      }
    }

    public string Name { 
      set {
        // The captured digits keep Number in step, e.g. "COM12:" sets number to 12. A value
        // without the pattern throws and leaves both fields unchanged.
        Regex exp = new Regex( @"COM(?<number>\d+):" );
        Match match = exp.Match( value );
        if( match.Success ) {
          name   = value ;
          number = Int32.Parse( match.Groups[ "number" ].Value );
        } else {
          throw new ArgumentException( "Name property was given a invalid COM port name." );
        }
      }
      get {
        return name ;
      }
    }

    public int Number {
      set {
        // CreateName throws for a negative value before either field is assigned, so name and
        // number never disagree.
        name         = CreateName( value ); 
        number       = value ;
      }
      get {
        return number ;
      }
    }
    
    public Parity Parity {
      set {
        parity = value ;
      }
      get {
        return parity ;
      }
    }

    public StopBits StopBits {
      set {
        stopBits = value ;
      }
      get {
        return stopBits ;
      }
    }

#endregion




#region Private Variables :

    /// <summary>
    /// Until properties or a loaded file change them, the defaults are COM1, Baud._57600, 8 data
    /// bits, no parity and one stop bit.
    /// </summary>
    private Baud     baud      = Baud._57600;
    private byte     dataBits  = 8;
    private IntPtr   handle    = Win32.InvalidHandle;    
    private bool     isDisposed;
    private string   name      = CreateName( 1 );        // Default to using COM1.
    private int      number    = 1;
    private Parity   parity    = Parity.NoParity ;
    private StopBits stopBits  = StopBits.One;

#endregion
  }
}
