using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;

namespace Raven.XmlInstallList {

  public enum CloneLevel : byte {Deep, Shallow};

  public sealed class InstallList : ICloneable, IComparable, IPersistentXml
  {
    #region Private Fields

    private static string[] emptyStrings = new string[0];
    
    #endregion

    private IProduct[] products = new Product[0];

    #region Public Properties

    public string ApplicationName
    {
      get
      {
        foreach (Product product in products)
        {
          if(product.Enabled)
            return product.Application.Location;
        }
        
        return string.Empty;
      }
    }

    public string ApplicationParameters
    {
      get
      {
        foreach (Product product in products)
        {
          if (product.Enabled)
            return product.Application.Parameters;
        }
        return string.Empty;
      }
    }

    public string ProductName
    {
      get
      {
        foreach (Product product in products)
        {
          if (product.Enabled)
            return product.Name;
        }

        return string.Empty;
      }
    }

    #endregion

    #region Constructors

    public InstallList()
    {
    }

    public InstallList(InstallList deepCopy)
    {
      products = deepCopy.CloneProducts(CloneLevel.Deep);
    }

    #endregion
  
    #region Public Methods

    public object Clone()
    {
      return new InstallList(this);
    }
    
    public IProduct[] CloneProducts(CloneLevel level)
    {
      IProduct[] productClones;
      
      if (level == CloneLevel.Shallow)
        productClones = (IProduct[])products.Clone();
      else
      {
        // Only need to create a new array, whose slots will be
        // filled with references to Product objects.
        productClones = new IProduct[products.Length];

        for (int index = 0; index < products.Length; index++)
          productClones[index] = (IProduct)products[index].Clone();
      } // else - if
    
      return productClones;
    }

    public int CompareTo(object obj)
    { // Check for a compatible type.	
      InstallList otherInstallList;

      // An InstallList will always be greater than a null reference, and
      // both comparer objects will always evaluate to zero if they are to
      // the same object.
      if (object.ReferenceEquals(this, obj))
        return 0; // Both values are the same object or both are null.
      else if (object.ReferenceEquals(obj, null))
        return 1; // obj is null and will therefore be less.

      otherInstallList = obj as InstallList;

      if (otherInstallList == null) // The obj value is incompatible.
        throw new InvalidOperationException(
          string.Format("The CompareTo function requires the proper object type, not {0}.",
          obj.GetType().FullName));
      else
      { // Both objects use the same type, so a comparison can be performed.
        IProduct[] otherProducts = otherInstallList.products;

        int compareValue = products.Length - otherInstallList.GetProductCount();

        for (int index = 0;
          compareValue == 0 && index < products.Length; index++)
          compareValue = products[index].CompareTo(otherProducts[index]);

        return compareValue;
      } // else - if
    }
    
    public IFile[] GatherFiles()
    {
      foreach (Product product in products)
      {
        if (product.Enabled)
          return product.GatherFiles();
      }

      return new IFile[0];
    }
    
    public IProduct GetProduct(int index)
    {
      return products[index];
    }

    public int GetProductCount()
    {
      return products.Length;
    }

    // Construct the list from a file.
    public bool Load(string fileName)
    {
      bool fileLoaded = false;

      if (System.IO.File.Exists(fileName))
      {
        XmlTextReader reader = new XmlTextReader(fileName);
        reader.XmlResolver = null;

        try
        {
          while (reader.Read() && !fileLoaded)
            if (reader.NodeType == XmlNodeType.Element &&
              reader.Name == "InstallList")
              fileLoaded = Load(reader);
        }
        finally
        {
          reader.Close();
        }
      } // if
      else
        throw new ApplicationException(
          string.Format("File \"{0}\" was not found.", fileName));

      return fileLoaded;
    }

    // Construct the list from the document.
    public bool Load(XmlReader reader)
    {
      if (reader != null)
      {
        LoadState state = LoadState.InstallList;
        ArrayList productList = new ArrayList(0);
        Product loadedProduct = null;

        // A list saved with no products is an empty element, with no closing tag.
        if (reader.IsEmptyElement)
        {
          products = new Product[0];
          return true;
        }

        while (reader.Read())
        {
          switch (reader.NodeType)
          {
            // Must have element node...
            case XmlNodeType.Element:
              switch (state)
              {
                // Expecting <Product>...
                case LoadState.InstallList:
                case LoadState.Product:
                  if (reader.Name == "Product")
                  {
                    loadedProduct = new Product();

                    if (loadedProduct.Load(reader))
                    {
                      state = LoadState.Product;

                      productList.Add(loadedProduct);
                    }
                    else // Failure restarting stream at this point.
                      return false;
                  } // if
                  break;
              } //switch
              break;
            case XmlNodeType.EndElement:
              switch (state)
              {
                // Expecting </InstallList> eventually...
                case LoadState.InstallList:
                case LoadState.Product:
                  if (reader.Name == "InstallList") // Closing <InstallList>
                  {
                    products = (Product[])productList.ToArray(typeof(Product));
                    
                    return true;
                  }
                  break;
              } // switch
              break;
          } // switch
        } // while
      } // if

      return false;
    }

    // Save the list to a file.
    public void Save(string fileName)
    {
      XmlTextWriter writer = null;

      if (fileName == null)
        throw new ArgumentNullException("The 'fileName' may not be null.");

      try
      {
        writer = new XmlTextWriter(fileName, Encoding.UTF8);
        
        writer.Formatting = Formatting.Indented;

        writer.WriteStartDocument();
        
        writer.WriteStartElement("Document");

        Save(writer);

        writer.WriteEndElement();
      }
      finally
      {
        if(writer != null)
          writer.Close();
      }
    }

    // Save the list into the document.
    public void Save(XmlWriter writer)
    {
      if (writer != null)
      {
        writer.WriteStartElement("InstallList");

        // Save each product in the list.
        foreach (Product product in products)
          product.Save(writer);

        writer.WriteEndElement();
      } // if
    }
    #endregion
  
    #region Private Enumerations

    private enum LoadState
    {
      InstallList,
      Product
    }
    
    #endregion
  
  } //InstallList

}
