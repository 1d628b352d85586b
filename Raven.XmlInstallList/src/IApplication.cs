/*
 * Declares read-only access to an application entry's location, name, parameters and two flags,
 * plus cloning and ordering.
 */
namespace Raven.XmlInstallList {

  public interface IApplication : System.ICloneable, System.IComparable
  {
    string Location
    {
      get;
    }

    string Name
    {
      get;
    }
    
    bool NoMessages
    {
      get;
    }

    string Parameters
    {
      get;
    }
    
    bool ProgressBar
    {
      get;
    }
  }

}
