using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace Raven.XmlInstallList {

  internal sealed class Variation : IVariation, IEnabled, IPersistentXml {

    private bool enabled = true;
    
    private string location = string.Empty;
    private string notes = string.Empty;
    private string parameters = string.Empty;
    private string version = string.Empty;

    private IDependency[] dependencies = new Dependency[0];

    #region IVariation Implementation
    #region Public Properties
    public bool Enabled {
      get { return enabled; }
      set { enabled = value; }
    }
    
    public string Location {
      get { return location; }
    }

    public string Notes {
      get { return notes; }
    }

    public string Parameters {
      get { return parameters; }
    }

    public string Version {
      get { return version; }
    }
    #endregion
    #region Constructors
    public Variation()
    {}

    public Variation(IVariation deepCopy)
    {
      enabled = deepCopy.Enabled;
      location = deepCopy.Location;
      notes = deepCopy.Notes;
      parameters = deepCopy.Parameters;
      version = deepCopy.Version;
      dependencies = deepCopy.CloneDependencies(CloneLevel.Deep);
    }
    #endregion
    #region Public Methods
    public object Clone()
    {
      return new Variation(this);
    }

    public IDependency[] CloneDependencies(CloneLevel level)
    {
      IDependency[] dependencyClones;

      if (level == CloneLevel.Shallow)
        dependencyClones = (IDependency[])dependencies.Clone();
      else
      {
        // Only need to create a new array, whose slots will be
        // filled with references to Dependency objects.
        dependencyClones = new IDependency[dependencies.Length];

        for (int index = 0; index < dependencies.Length; index++)
          dependencyClones[index] = (IDependency)dependencies[
            index].Clone();
      } // else - if

      return dependencyClones;
    }

    public int CompareTo(object obj)
    { // Check for a compatible type.
      IVariation otherVariation;

      // A Variation will always be greater than a null reference, and
      // both comparer objects will always evaluate to zero if they are to
      // the same object.
      if (object.ReferenceEquals(this, obj))
        return 0; // Both values are the same object or both are null.
      else if (object.ReferenceEquals(obj, null))
        return 1; // obj is null and will therefore be less.

      otherVariation = obj as IVariation;

      if (otherVariation == null)
        throw new InvalidOperationException(
          string.Format("The CompareTo function requires the proper object type, not {0}.",
          obj.GetType().FullName));
      else
      { // Both objects use the same type, so a comparison can be performed.
        int compareValue = enabled.CompareTo(otherVariation.Enabled);

        if (compareValue == 0)
        {
          compareValue = location.CompareTo(otherVariation.Location);

          if (compareValue == 0)
          {
            compareValue = notes.CompareTo(otherVariation.Notes);

            if (compareValue == 0)
            {
              compareValue = parameters.CompareTo(otherVariation.Parameters);

              if (compareValue == 0)
              {
                compareValue = version.CompareTo(otherVariation.Version);

                if (compareValue == 0)
                {
                  compareValue =
                    dependencies.Length - otherVariation.GetDependencyCount();

                  for (int index = 0;
                    compareValue == 0 && index < dependencies.Length; index++)
                    compareValue = dependencies[index].CompareTo(
                      otherVariation.GetDependency(index));
                }
              }
            }
          }
        }

        return compareValue;
      } // else - if
    }
    
    public IDependency GetDependency(int index)
    {
      return dependencies[index];
    }

    public int GetDependencyCount()
    {
      return dependencies.Length;
    }

    // Construct the variation from the document.
    public bool Load(XmlReader reader)
    {
      LoadState state;
      ArrayList dependencyList;
      Dependency loadedDependency;

      // Determine the 'enabled' value for variation data.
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

      state = LoadState.Variation;
      dependencyList = new ArrayList(0);

      while (reader.Read())
      {
        switch (reader.NodeType)
        {
          // Must have element node...
          case XmlNodeType.Element:
            switch (state)
            {
              // Expecting <Version>...
              case LoadState.Variation:
                if (reader.Name == "Version")
                {
                  state = LoadState.Version;

                  version = reader.ReadString();
                }
                break;
              // Expecting <Location>...
              case LoadState.Version:
                if (reader.Name == "Location")
                {
                  state = LoadState.Location;

                  location = reader.ReadString();
                }
                break;
              // Expecting <Parameters>...
              case LoadState.Location:
                if (reader.Name == "Parameters")
                {
                  state = LoadState.Parameters;

                  parameters = reader.ReadString();
                }
                else
                  goto case LoadState.Parameters;
                break;
              // Expecting <Notes>...
              case LoadState.Parameters:
                if (reader.Name == "Notes")
                {
                  state = LoadState.Notes;

                  notes = reader.ReadString();
                }
                else
                  goto case LoadState.Notes;
                break;
              // Expecting <Notes> or one-to-many <Dependency> elements...
              case LoadState.Notes:
              case LoadState.Dependency:
                if (reader.Name == "Dependency")
                {
                  loadedDependency = new Dependency();

                  if (loadedDependency.Load(reader))
                  {
                    state = LoadState.Dependency;
                    dependencyList.Add(loadedDependency);
                  } // if
                  else // Failure restarting stream at this point.
                    return false;
                } // if
                break;
            } // switch
            break;
          case XmlNodeType.EndElement:
            switch (state)
            {
              // Expecting </Variation> or one-to-many <Dependency> elements...
              case LoadState.Location:
              case LoadState.Parameters:
              case LoadState.Notes:
              case LoadState.Dependency:
                if (reader.Name == "Variation")
                {
                  dependencies = (Dependency[])dependencyList.
                    ToArray(typeof(Dependency));
                  
                  return true;
                }
                break;
            } // switch
            break;
        } // switch
      } // while

      return false;
    }

    // Save the variation into the document.
    public void Save(XmlWriter writer)
    {
      writer.WriteStartElement("Variation");

      writer.WriteAttributeString("enabled",
        enabled.ToString().ToLower(CultureInfo.CurrentCulture));

      writer.WriteElementString("Version", version);

      writer.WriteElementString("Location", location);

      if (parameters.Length > 0)
        writer.WriteElementString("Parameters", parameters);

      if (notes.Length > 0)
        writer.WriteElementString("Notes", notes);

      foreach (Dependency dependency in dependencies)
        dependency.Save(writer);

      writer.WriteEndElement();
    }
    #endregion
    #endregion
  
    #region Private Enumerations

    private enum LoadState
    {
      Variation,
      Version,
      Location,
      Parameters,
      Notes,
      Dependency
    }
    
    #endregion
  
  } // Variation

}
