namespace Raven.XmlInstallList {

  public interface IFile :  System.ICloneable, System.IComparable,
    IEnabled
  {
    string Description
    {
      get;
    }

    string Name
    {
      get;
    }

    bool Required
    {
      get;
    }
    
    // NOTE: If this function is used, a cast will be required for the return
    // type.  This is a limitation that has been introduced since our
    // IFile + IVariation connection is defined in this library (since
    // we will not be adding / changing them) but this is an area of
    // expansion for this interface.
    // The 'true' answer, therefore, is to define interfaces (IVariation) to
    // provide the exact functionality desired.  This can be done because
    // the interfaces will not derive from this library (they can still
    // have their own, unique namespace).
    IVariation[] CloneVariations(CloneLevel level);
    IVariation[] GatherVariations();
    IVariation GetVariation(int index);

    int GetVariationCount();
  }

}
