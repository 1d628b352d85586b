namespace Raven.XmlInstallList {

  public interface IProduct :  System.ICloneable, System.IComparable,
    IEnabled
  {
    IApplication Application
    {
      get;
    }

    string Description
    {
      get;
    }
    
    string Name
    {
      get;
    }

    // NOTE: If this function is used, a cast will be required for the return
    // type.  This is a limitation that has been introduced since our
    // IProduct + IFile connection is defined in this library (since
    // we will not be adding / changing them) but this is an area of
    // expansion for this interface.
    // The 'true' answer, therefore, is to define interfaces (IFile) to
    // provide the exact functionality desired.  This can be done because
    // the interfaces will not derive from this library (they can still
    // have their own, unique namespace).
    IFile[] CloneFiles(CloneLevel level);
    IFile[] GatherFiles();
    IFile GetFile(int index);
    
    int GetFileCount();
  }

}
