/*
 * Exception type for serial-port failures. HasComPortException walks an exception and its
 * InnerException chain and returns true if any link is a ComPortException; for null it returns
 * false.
 */
using System;


namespace Raven.Com {
  public class ComPortException : ApplicationException {

#region Constructors :

    public ComPortException() {
    }

    public ComPortException( string message ) : base( message ) {
    }

    public ComPortException( string message, Exception innerException ) : base( message, innerException ) {
    }

#endregion




#region Static Methods :

    public static bool HasComPortException( Exception exception ) {
      while( exception != null ) {
        if( exception is ComPortException ) {
          return true;
        }
        exception = exception.InnerException;
      }
      return false;
    }

#endregion
  }
}
