/*
 * Declares the two dependency kinds and a read-only, cloneable, comparable dependency view whose
 * enabled flag stays writable.
 */
namespace Raven.XmlInstallList {

  public enum DependencyType {File, Hardware};

  public interface IDependency : System.ICloneable, System.IComparable,
    IEnabled
  {
    string Name
    {
      get;
    }

    DependencyType Type
    {
      get;
    }
    
    UpgradeType Upgrade
    {
      get;
    }

    string Version
    {
      get;
    }
  }

}
