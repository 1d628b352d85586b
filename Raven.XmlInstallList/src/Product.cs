using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace Raven.XmlInstallList {
  internal sealed class Product : IProduct, IEnabled, IPersistentXml {

    private Application application = new Application();

    private bool enabled = true;

    private string description = string.Empty;
    private string name = string.Empty;

    private IFile[] files = new File[0];

    #region IProduct Implementation
    #region Public Properties
    public IApplication Application {
      get { return application; }
    }

    public string Description {
      get { return description; }
    }

    public bool Enabled {
      get { return enabled; }
      set { enabled = value; }
    }

    public string Name {
      get { return name; }
    }
    #endregion
    #region Constructors
    public Product()
    {}
  
    public Product(IProduct deepCopy)
    {
      description = deepCopy.Description;
      enabled = deepCopy.Enabled;
      name = deepCopy.Name;
      application = new Application(deepCopy.Application);
      files = deepCopy.CloneFiles(CloneLevel.Deep);
    }
    #endregion

    #region Public Methods
    public object Clone()
    {
      return new Product(this);
    }

    public IFile[] CloneFiles(CloneLevel level)
    {
      IFile[] fileClones;

      if (level == CloneLevel.Shallow)
        fileClones = (IFile[])files.Clone();
      else
      {
        // Only need to create a new array, whose slots will be
        // filled with references to File objects.
        fileClones = new IFile[files.Length];

        for (int index = 0; index < files.Length; index++)
          fileClones[index] = (IFile)files[index].Clone();
      } // else - if

      return fileClones;
    }

    public int CompareTo(object obj)
    { // Check for a compatible type.
      IProduct otherProduct;

      // A Product will always be greater than a null reference, and
      // both comparer objects will always evaluate to zero if they are to
      // the same object.
      if (object.ReferenceEquals(this, obj))
        return 0; // Both values are the same object or both are null.
      else if (object.ReferenceEquals(obj, null))
        return 1; // obj is null and will therefore be less.

      otherProduct = obj as IProduct;

      if (otherProduct == null)
        throw new InvalidOperationException(
          string.Format("The CompareTo function requires the proper object type, not {0}.",
          obj.GetType().FullName));
      else
      { // Both objects use the same type, so a comparison can be performed.
        int compareValue = description.CompareTo(otherProduct.Description);

        if (compareValue == 0)
        {
          compareValue = enabled.CompareTo(otherProduct.Enabled);

          if (compareValue == 0)
          {
            compareValue = name.CompareTo(otherProduct.Name);

            if (compareValue == 0)
            {
              compareValue = application.CompareTo(otherProduct.Application);

              if (compareValue == 0)
              {
                compareValue = files.Length - otherProduct.GetFileCount();

                for (int index = 0;
                  compareValue == 0 && index < files.Length; index++)
                  compareValue = files[index].CompareTo(
                    otherProduct.GetFile(index));
              }
            }
          }
        }

        return compareValue;
      } // else - if
    }

    public IFile[] GatherFiles()
    {
      ArrayList enabledFiles = new ArrayList(0);

      foreach (File file in files)
        if (file.Enabled)
          enabledFiles.Add(file);

      if (enabledFiles.Count > 0)
        return (IFile[])enabledFiles.
          ToArray(typeof(File));

      return new IFile[0];
    }

    public IFile GetFile(int index)
    {
      return files[index];
    }

    public int GetFileCount()
    {
      return files.Length;
    }

    // Construct the product from the document.
    public bool Load(XmlReader reader)
    {
      LoadState state;
      ArrayList fileList;
      File loadedFile;

      // Determine the 'enabled' value for product data.
      try
      { // Attempt to determine the enabled attribute.
        string enabledValue = reader.GetAttribute("enabled");

        if (enabledValue != null)
          enabled = bool.Parse(enabledValue);
      }
      catch
      { // An exception is thrown if the attempt fails.
        return false;
      } // try - catch.

      state = LoadState.Product;
      fileList = new ArrayList(0);

      while (reader.Read())
      {
        switch (reader.NodeType)
        {
          // Must have element node...
          case XmlNodeType.Element:
            switch (state)
            {
              // Expecting <Product>...
              case LoadState.Product:
                if (reader.Name == "Name")
                {
                  state = LoadState.Name;

                  name = reader.ReadString();
                }
                break;
              // Expecting <Name>...
              case LoadState.Name:
                if (reader.Name == "Description")
                {
                  state = LoadState.Description;

                  description = reader.ReadString();
                }
                else
                  goto case LoadState.Description;
                break;
              // Expecting either <Description> or <Application>...
              case LoadState.Description:
                if (reader.Name == "Application")
                {
                  if (application.Load(reader))
                    state = LoadState.Application;
                  else
                    return false;
                } // if
                break;
              // Expecting <Application> or one-to-many <File> elements...
              case LoadState.Application:
              case LoadState.File:
                if (reader.Name == "File")
                {
                  state = LoadState.File;

                  loadedFile = new File();

                  if (loadedFile.Load(reader))
                    fileList.Add(loadedFile);
                  else
                    return false;
                } // if
                break;
            } // switch
            break;
          case XmlNodeType.EndElement:
            switch (state)
            {
              // Expecting </Product>...
              case LoadState.File:
                if (reader.Name == "Product") // Closing <Product>
                {
                  files = (File[])fileList.ToArray(typeof(File));
                  
                  return true;
                }
                break;
            } // switch
            break;
        } // switch
      } // while

      return false;
    }

    // Save the product into the document.
    public void Save(XmlWriter writer)
    {
      writer.WriteStartElement("Product");

      writer.WriteAttributeString("enabled",
        enabled.ToString().ToLower(CultureInfo.CurrentCulture));

      writer.WriteElementString("Name", name);

      if(description.Length > 0)
        writer.WriteElementString("Description", description);

      // Save application.
      application.Save(writer);
      
      // Save each file in the list.
      foreach (File file in files)
        file.Save(writer);

      writer.WriteEndElement();
    }
    #endregion
    #endregion

    #region Private Enumerations

    private enum LoadState
    {
      Product,
      Name,
      Description,
      Application,
      File
    }

    #endregion

  } //Product

}
