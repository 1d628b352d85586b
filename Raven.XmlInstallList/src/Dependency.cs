using System;
using System.Globalization;
using System.Xml;

namespace Raven.XmlInstallList {

  internal sealed class Dependency : IDependency, IEnabled, IPersistentXml {

    private bool enabled = true;
    
    private string name = string.Empty;
    private string version = string.Empty;

    private DependencyType type = DependencyType.File;

    private UpgradeType upgrade = UpgradeType.Specific;

    #region IDependency Implementation
    #region Public Properties
    public bool Enabled {
      get { return enabled; }
      set { enabled = value; }
    }
    
    public string Name {
      get { return name; }
    }

    public DependencyType Type {
      get { return type; }
    }

    public UpgradeType Upgrade {
      get { return upgrade; }
    }

    public string Version {
      get { return version; }
    }
    #endregion
    #region Constructors
    public Dependency()
    {}

    public Dependency(IDependency shallowCopy)
    {
      enabled = shallowCopy.Enabled;
      name = shallowCopy.Name;
      type = shallowCopy.Type;
      upgrade = shallowCopy.Upgrade;
      version = shallowCopy.Version;
    }
    #endregion
    #region Public Methods
    public object Clone()
    {
      return new Dependency(this);
    }

    public int CompareTo(object obj)
    { // Check for a compatible type.
      IDependency otherDependency;

      // A Dependency will always be greater than a null reference, and
      // both comparer objects will always evaluate to zero if they are to
      // the same object.
      if (object.ReferenceEquals(this, obj))
        return 0; // Both values are the same object or both are null.
      else if (object.ReferenceEquals(obj, null))
        return 1; // obj is null and will therefore be less.

      otherDependency = obj as IDependency;

      if (otherDependency == null)
        throw new InvalidOperationException(
          string.Format("The CompareTo function requires the proper object type, not {0}.",
          obj.GetType().FullName));
      else
      { // Both objects use the same type, so a comparison can be performed.
        int compareValue = enabled.CompareTo(otherDependency.Enabled);

        if (compareValue == 0)
        {
          compareValue = name.CompareTo(otherDependency.Name);

          if (compareValue == 0)
          {
            compareValue = type.CompareTo(otherDependency.Type);

            if (compareValue == 0)
            {
              compareValue = upgrade.CompareTo(otherDependency.Upgrade);

              if (compareValue == 0)
                compareValue = version.CompareTo(otherDependency.Version);
            }
          }
        }

        return compareValue;
      } // else - if
    }

    // Construct the dependency from the document.
    public bool Load(XmlReader reader)
    {
      LoadState state = LoadState.Dependency;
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

      try
      { // Determine the dependency type.
        string typeValue = reader.GetAttribute("type");

        if (typeValue != null)
          type = (DependencyType)Enum.Parse(typeof(DependencyType),
            typeValue, true);
      }
      catch
      { // An exception is thrown if the attempt fails.
        return false;
      } // try - catch.

      try
      { // Determine the upgrade type.
        string upgradeValue = reader.GetAttribute("upgrade");

        if (upgradeValue != null)
          upgrade = (UpgradeType)Enum.Parse(typeof(UpgradeType),
            upgradeValue, true);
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
              // Expecting <Dependency>...
              case LoadState.Dependency:
                if (reader.Name == "Name")
                {
                  state = LoadState.Name;

                  name = reader.ReadString();
                }
                break;
              // Expecting <Name>
              case LoadState.Name:
                if (reader.Name == "Version")
                {
                  state = LoadState.Version;

                  version = reader.ReadString();
                }
                break;
            } // switch
            break;
          case XmlNodeType.EndElement:
            switch (state)
            {
              // Expecting </Dependency>...
              case LoadState.Version:
                if (reader.Name == "Dependency")
                  return true;
                break;
            } // switch
            break;
        } // switch
      } // while

      return false;
    }

    // Save the dependency into the document.
    public void Save(XmlWriter writer)
    {
      writer.WriteStartElement("Dependency");

      writer.WriteAttributeString("enabled",
        enabled.ToString().ToLower(CultureInfo.CurrentCulture));

      writer.WriteAttributeString("type",
        type.ToString().ToLower(CultureInfo.CurrentCulture));

      writer.WriteAttributeString("upgrade",
        upgrade.ToString().ToLower(CultureInfo.CurrentCulture));

      writer.WriteElementString("Name", name);

      writer.WriteElementString("Version", version);

      writer.WriteEndElement();
    }
    #endregion
    #endregion
  
    #region Private Enumerations

    private enum LoadState
    {
      Dependency,
      Name,
      Version
    }
    
    #endregion

  } // Dependency

}
