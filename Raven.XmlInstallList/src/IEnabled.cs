/*
 * Declares the one read-write flag that dependencies, files and products share.
 */
namespace Raven.XmlInstallList {
  
  public interface IEnabled
  {
    bool Enabled
    {
      get;
      set;
    }
  }

}
