/*
 * Saves and restores the port number, connection baud and download baud held by Core as a small
 * XML file. SavePortData writes a Document root with an inline schema block, followed by Port,
 * ConnectionBaud and DownloadBaud elements holding decimal integers. LoadPortData scans the whole
 * file for elements with those names at any depth and applies their values.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

using Raven.Com;


namespace Raven.RPR410Loader.Engine {
  internal sealed class Persistence {

#region Constructor :

    /// <summary>
    /// Class constructor
    /// </summary>
    public Persistence( Core core ) {
      this.core = core;
    }

#endregion




#region Public Methods :

    public bool LoadPortData( string fileName ) {
      XmlTextReader reader = null ;

      try {
        if( File.Exists( fileName ) ) {
          core.Message( "Loading Port Data from \"{0}\".", fileName );

          reader = new XmlTextReader( fileName );
          // A document containing a DTD raises an exception, which the outer catch wraps as "Load
          // failed."
          reader.DtdProcessing = DtdProcessing.Prohibit;
          while( reader.Read() ) {
            if( reader.NodeType == XmlNodeType.Element ) {
              switch( String.Intern( reader.Name ) ) {
                case "Port" :
                  // Empty or non-numeric text is ignored and the current value is kept. A negative
                  // port number makes Number throw ArgumentOutOfRangeException, which is not
                  // caught here and ends the load.
                  try {
                    core.Port.Number = Int32.Parse( reader.ReadString() );
                  } catch( ArgumentNullException ) {
                  } catch( FormatException ) {
                  } catch( OverflowException ) {
                  }
                  break;                

                case "ConnectionBaud" :
                  try {
                    core.Port.Baud = ( Com.Baud ) Int32.Parse( reader.ReadString() );
                  } catch( ArgumentNullException ) {
                  } catch( FormatException ) {
                  } catch( OverflowException ) {
                  }
                  break;                

                case "DownloadBaud" :
                  try {
                    core.DownloadBaud = ( Com.Baud ) Int32.Parse( reader.ReadString() );
                  } catch( ArgumentNullException ) {
                  } catch( FormatException ) {
                  } catch( OverflowException ) {
                  }
                  break;                
              }
            }
          }
          reader.Close();
          core.Message( "The file was loaded successfully." );
          return true;
        } else {
          // A missing file is only reported as a message; the method then returns false, which
          // Manager treats as a failed Load.
          core.Message( "The file \"{0}\" could not be found.", fileName );
        }
      } catch( Exception exception ) {
        if( reader != null ) {
          reader.Close();
        }
        throw new ApplicationException( "Load failed.", exception );
      }

      return false;
    }

    public bool SavePortData( string fileName ) {
      bool result = true;
      XmlTextWriter writer = null;

      // An empty name throws ArgumentNullException. Write errors are rethrown wrapped in
      // ApplicationException after the writer is closed, so the method returns true whenever it
      // returns normally.
      if( fileName.Length > 0 ) {
        try {
          core.Message( "Saving Port Data in \"{0}\".", fileName );
          writer = new XmlTextWriter( fileName, Encoding.UTF8 );
          writer.Formatting = Formatting.Indented;

          writer.WriteStartDocument();
          writer.WriteStartElement( "Document" );

          writer.WriteStartElement( "xs:schema" );
          writer.WriteAttributeString( "xmlns:xs", "http://www.w3.org/2001/XMLSchema" );
          writer.WriteStartElement( "xs:element" );
          writer.WriteAttributeString( "name", "Port" );
          writer.WriteAttributeString( "type", "xs:string" );
          writer.WriteEndElement();                                 //      </xs:element>
          writer.WriteStartElement( "xs:element" );
          writer.WriteAttributeString( "name", "ConnectionBaud" );
          writer.WriteAttributeString( "type", "xs:unsignedLong" );
          writer.WriteEndElement();                                 //      </xs:element>
          writer.WriteStartElement( "xs:element" );
          writer.WriteAttributeString( "name", "DownloadBaud" );
          writer.WriteAttributeString( "type", "xs:unsignedLong" );
          writer.WriteEndElement();                                 //      </xs:element>
          writer.WriteEndElement();                                 //    </xs:schema>

          // Baud values are written as the enum's integer value, which LoadPortData casts back.
          writer.WriteElementString( "Port",           core.Port.Number.ToString() ); 
          writer.WriteElementString( "ConnectionBaud", ( ( int ) core.Port.Baud ).ToString() ); 
          writer.WriteElementString( "DownloadBaud",   ( ( int ) core.DownloadBaud ).ToString() );

          writer.WriteEndElement();                                 //   </Document>
          writer.Close();
          core.Message( "The file was saved successfully." );
        } catch( Exception exception ) {
          if( writer != null ) {
            writer.Close();
          }
          throw new ApplicationException( "Save failed.", exception );
        }
      } else {
        throw new ArgumentNullException( fileName.GetType().FullName );
      }

      return result;
    }

#endregion




#region Private Variables :

    private Core core;

#endregion
  }
}
