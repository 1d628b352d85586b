/*
 * Holds one file entry: a name, an optional description, a required flag and an ordered array of
 * variations that carry all enablement. Enabled reads and writes through the variations, and
 * GatherVariations returns the enabled ones. CloneVariations backs both Clone and the deep-copy
 * constructor. Load reads the required attribute, then the Name, Description and Variation
 * children of a <File> element, handing each Variation to a new Variation's own Load, and Save
 * writes the same shape back.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace Raven.XmlInstallList {
  internal sealed class File : IFile, IPersistentXml {

    private bool required = true;

    private string description = string.Empty;
    private string name = string.Empty;

    /// <summary>
    /// Starts as an empty array so the loops and Length checks never meet null. The foreach loops
    /// cast each element to Variation, so every element must be one.
    /// </summary>
    private IVariation[] variations = new Variation[0];

    #region IFile Implementation
    #region Public Properties
    public string Description {
      get { return description; }
    }

    public bool Enabled {
      get {
        // True when at least one variation is enabled; with no variations, or none enabled, it is
        // false.
        if (variations.Length > 0)
        {
          foreach (Variation variation in variations)
            if (variation.Enabled)
              return true;
        } // if

        return false;
      }
      set {
        // Sets every variation; with none, nothing changes and Enabled still reads false after
        // being set to true.
        foreach (Variation variation in variations)
          variation.Enabled = value;
      }
    }

    public string Name {
      get { return name; }
    }

    public bool Required {
      get { return required; }
    }
    #endregion
    #region Constructors
    public File()
    {}

    /// <summary>
    /// Asks the source for a deep clone of its variations, so each slot holds that variation's
    /// Clone result rather than the same object.
    /// </summary>
    public File(IFile deepCopy)
    {
      required = deepCopy.Required;
      description = deepCopy.Description;
      name = deepCopy.Name;
      variations = deepCopy.CloneVariations(CloneLevel.Deep);
    }
    #endregion
    #region Public Methods
    public object Clone()
    {
      return new File(this);
    }

    public IVariation[] CloneVariations(CloneLevel level)
    {
      IVariation[] variationClones;

      // Shallow copies only the array, so both arrays hold the same variation objects and a change
      // made through either shows in both.
      if (level == CloneLevel.Shallow)
        variationClones = (IVariation[])variations.Clone();
      else
      {
        // Only need to create a new array, whose slots will be
        // filled with references to Variation objects.
        variationClones = new IVariation[variations.Length];

        for (int index = 0; index < variations.Length; index++)
          variationClones[index] = (IVariation)variations[index].Clone();
      } // else - if

      return variationClones;
    }

    public int CompareTo(object obj)
    { // Check for a compatible type.
      IFile otherFile;

      // A File will always be greater than a null reference, and
      // both comparer objects will always evaluate to zero if they are to
      // the same object.
      if (object.ReferenceEquals(this, obj))
        return 0; // Both values are the same object or both are null.
      else if (object.ReferenceEquals(obj, null))
        return 1; // obj is null and will therefore be less.

      otherFile = obj as IFile;

      if (otherFile == null)
        throw new InvalidOperationException(
          string.Format("The CompareTo function requires the proper object type, not {0}.",
          obj.GetType().FullName));
      else
      { // Both objects use the same type, so a comparison can be performed.
        int compareValue = description.CompareTo(otherFile.Description);

        if (compareValue == 0)
        {
          compareValue = name.CompareTo(otherFile.Name);

          if (compareValue == 0)
          {
            compareValue = required.CompareTo(otherFile.Required);

            if (compareValue == 0)
            {
              // Counts are compared first, and the result is their difference itself. Three
              // variations against two give 1 and the loop is skipped. Only equal counts compare
              // pairs in order, stopping at the first non-zero result.
              compareValue = variations.Length - otherFile.GetVariationCount();

              for (int index = 0;
                compareValue == 0 && index < variations.Length; index++)
                compareValue = variations[index].CompareTo(
                  otherFile.GetVariation(index));
            }
          }
        }

        return compareValue;
      } // else - if
    }

    public IVariation[] GatherVariations()
    {
      // Enabled variations keep their original order. ToArray with typeof(Variation) builds a
      // Variation[], returned as IVariation[] through array covariance.
      ArrayList enabledVariations = new ArrayList(0);

      foreach (Variation variation in variations)
        if (variation.Enabled)
          enabledVariations.Add(variation);

      if (enabledVariations.Count > 0)
        return (IVariation[])enabledVariations.
          ToArray(typeof(Variation));

      return new IVariation[0];
    }

    public IVariation GetVariation(int index)
    {
      return variations[index];
    }

    public int GetVariationCount()
    {
      return variations.Length;
    }

    // Construct the file from the document.
    public bool Load(XmlReader reader)
    {
      // The caller leaves the reader on the <File> element, so its attribute is read before the
      // loop moves into the children.
      LoadState state = LoadState.File;
      ArrayList variationList = new ArrayList(0);
      Variation loadedVariation;

      try
      {
        string requiredValue = reader.GetAttribute("required");

        // A missing attribute keeps the default true; text that bool.Parse rejects makes Load
        // fail.
        if (requiredValue != null)
          required = bool.Parse(requiredValue);
      }
      catch
      { // An exception is thrown if the attempt fails.
        return false;
      } // try - catch.

      while (reader.Read())
      {
        switch (reader.NodeType)
        {
          // Must have element node...
          case XmlNodeType.Element:
            switch (state)
            {
              // Expecting <File>...
              case LoadState.File:
                if (reader.Name == "Name")
                {
                  state = LoadState.Name;

                  name = reader.ReadString();
                }
                break;
              // Expecting <Name>...
              case LoadState.Name:
                // Description is optional: any other element is handled as though a description
                // had been read, so a Variation may come straight after Name.
                if (reader.Name == "Description")
                {
                  state = LoadState.Description;

                  description = reader.ReadString();
                }
                else
                  goto case LoadState.Description;
                break;
              // Expecting <Description> and possibly <Variation>...
              case LoadState.Description:
              case LoadState.Variation:
                if (reader.Name == "Variation")
                {
                  loadedVariation = new Variation();

                  // A Variation whose Load returns false is left out of the list, and the state
                  // stays as it was.
                  if (loadedVariation.Load(reader))
                  {
                    state = LoadState.Variation;

                    variationList.Add(loadedVariation);
                  } // if
                }
                break;
            } //switch
            break;
          case XmlNodeType.EndElement:
            switch (state)
            {
              // Expecting </file>...
              case LoadState.Description:
              case LoadState.Variation:
                // The closing </File> is accepted only after a description or at least one loaded
                // variation. The variations field is replaced only here, while name and
                // description may already have changed on a failed load.
                if (reader.Name == "File") // Closing <File>
                {
                  variations =
                    (Variation[])variationList.ToArray(typeof(Variation));
                  
                  return true;
                }
                break;
            } // switch
            break;
        } // switch
      } // while

      return false;
    }

    // Save the file into the document.
    public void Save(XmlWriter writer)
    {
      writer.WriteStartElement("File");

      // The lower-case true or false written here still parses, since bool.Parse ignores case.
      writer.WriteAttributeString("required",
        required.ToString().ToLower(CultureInfo.CurrentCulture));

      writer.WriteElementString("Name", name);

      if (description.Length > 0)
        writer.WriteElementString("Description", description);

      // Variations are written in array order, the same order Load reads them back in.
      foreach (Variation variation in variations)
        variation.Save(writer);

      writer.WriteEndElement();
    }
    #endregion
    #endregion
  
    #region Private Enumerations

    private enum LoadState
    {
      File,
      Name,
      Description,
      Variation
    }
    
    #endregion
  
  } // File
}
