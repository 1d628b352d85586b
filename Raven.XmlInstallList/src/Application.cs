/*
 * Holds the settings of one application entry: a location, a name, parameters and two flags, all
 * read-only from outside once built or loaded. An instance is built in one of two ways: the
 * default constructor followed by Load, which walks the children of an <Application> element in a
 * fixed order, or the copy constructor, which Clone uses to copy any IApplication property by
 * property. Save writes the same elements back, and CompareTo orders two entries field by field.
 */
using System;
using System.Xml;

namespace Raven.XmlInstallList {

  internal sealed class Application : IApplication, IPersistentXml {

    private bool noMessages;
    private bool progressBar;

    /// <summary>
    /// These start empty rather than null because Save and CompareTo call members on them, so a
    /// default instance needs no Load before use.
    /// </summary>
    private string location = string.Empty;
    private string name = string.Empty;
    private string parameters = string.Empty;

    #region IApplication Implementation
    #region Public Properties
    public string Location {
      get { return location; }
    }

    public string Name {
      get { return name; }
    }

    public bool NoMessages {
      get { return noMessages; }
    }

    public string Parameters {
      get { return parameters; }
    }

    public bool ProgressBar {
      get { return progressBar; }
    }
    #endregion
    #region Constructors
    public Application()
    {}
    
    /// <summary>
    /// Copies all five properties, so the result compares equal to its source through CompareTo.
    /// </summary>
    public Application(IApplication shallowCopy)
    {
      location = shallowCopy.Location;
      name = shallowCopy.Name;
      noMessages = shallowCopy.NoMessages;
      parameters = shallowCopy.Parameters;
      progressBar = shallowCopy.ProgressBar;
    }
    #endregion
    #region Public Methods
    public object Clone()
    {
      return new Application(this);
    }

    public int CompareTo(object obj)
    { // Check for a compatible type.	
      IApplication otherApplication;

      // An Application will always be greater than a null reference, and
      // both comparer objects will always evaluate to zero if they are to
      // the same object.
      if (object.ReferenceEquals(this, obj))
        return 0; // Both values are the same object or both are null.
      else if (object.ReferenceEquals(obj, null))
        return 1; // obj is null and will therefore be less.

      // Any IApplication implementation is accepted, and its values are read only through the
      // interface.
      otherApplication = obj as IApplication;

      if (otherApplication == null) // The obj value is incompatible.
        throw new InvalidOperationException(
          string.Format("The CompareTo function requires the proper object type, not {0}.",
          obj.GetType().FullName));
      else
      { // Both objects use the same type, so a comparison can be performed.
        // The order of comparison is Location, Name, NoMessages, Parameters, ProgressBar, and the
        // first non-zero result decides. Strings compare with the current culture and false sorts
        // before true, so two entries that differ only in NoMessages, false against true, give a
        // negative value.
        int compareValue = location.CompareTo(otherApplication.Location);

        if (compareValue == 0) // Location matches, so check Name.
        {
          compareValue = name.CompareTo(otherApplication.Name);

          if (compareValue == 0)
          {
            compareValue = noMessages.CompareTo(otherApplication.NoMessages);

            if (compareValue == 0)
            {
              compareValue = parameters.CompareTo(otherApplication.Parameters);

              if (compareValue == 0)
                compareValue =
                  progressBar.CompareTo(otherApplication.ProgressBar);
            }
          }
        }

        return compareValue;
      } // else - if
    }

    // Construct the application information.
    // from the document.
    public bool Load(XmlReader reader)
    {
      // The caller leaves the reader on the <Application> element. Each state names the last child
      // read, children must come in the order Name, Location, Parameters, NoMessages, ProgressBar,
      // and elements that don't match are skipped.
      LoadState state = LoadState.Application;

      while (reader.Read())
      {
        switch (reader.NodeType)
        {
          // Must have element node...
          case XmlNodeType.Element:
            switch (state)
            {
              // Expecting <Application>...
              case LoadState.Application:
                if (reader.Name == "Name")
                {
                  state = LoadState.Name;

                  // ReadString takes the element's text and leaves the reader at that element's
                  // end, so the loop carries on after it.
                  name = reader.ReadString();
                }
                break;
              // Expecting <Name>...
              case LoadState.Name:
                if (reader.Name == "Location")
                {
                  state =  LoadState.Location;

                  location = reader.ReadString();
                }
                break;
              // Expecting <Location>...
              case LoadState.Location:
                // Parameters is optional: any other element falls through to the NoMessages check
                // and from there to the ProgressBar check.
                if (reader.Name == "Parameters")
                {
                  state = LoadState.Parameters;

                  parameters = reader.ReadString();
                }
                else
                  goto case LoadState.Parameters;
                break;
              // Expecting <Parameters>...
              case LoadState.Parameters:
                if (reader.Name == "NoMessages")
                {
                  try
                  {
                    // bool.Parse ignores case, so the True or False that Save writes reads back;
                    // any other text makes Load return false.
                    noMessages = bool.Parse(reader.ReadString());

                    state = LoadState.NoMessages;
                  }
                  catch
                  {
                    return false;
                  } // try - catch
                }
                else
                  goto case LoadState.NoMessages;
                break;
              // Expecting <NoMessage>...
              case LoadState.NoMessages:
                if (reader.Name == "ProgressBar")
                {
                  try
                  {
                    progressBar = bool.Parse(reader.ReadString());

                    state = LoadState.ProgressBar;
                  }
                  catch
                  {
                    return false;
                  } // try - catch
                } // if
                break;
            } // switch
            break;
          case XmlNodeType.EndElement:
            // The closing </Application> ends loading only in the Location, NoMessages or
            // ProgressBar state.
            switch (state)
            {
              // Expecting </Application>...
              case LoadState.Location:
              case LoadState.NoMessages:
              case LoadState.ProgressBar:
                if (reader.Name == "Application")
                  return true;
                break;
            } // switch
            break;
        } //switch
      } // while

      // If the stream ends without that closing tag the result is false, yet the fields already
      // read stay changed.
      return false;
    }

    // Save the application information.
    // into the document.
    public void Save(XmlWriter writer)
    {
      writer.WriteStartElement("Application");

      writer.WriteElementString("Name", name);

      writer.WriteElementString("Location", location);

      // An empty Parameters value is left out, and Load accepts that because the element is
      // optional.
      if (parameters.Length > 0)
        writer.WriteElementString("Parameters", parameters);

      // bool.ToString writes True or False here, with no lower-casing.
      writer.WriteElementString("NoMessages",
        noMessages.ToString());
      writer.WriteElementString("ProgressBar",
        progressBar.ToString());

      writer.WriteEndElement();
    }
    #endregion
    #endregion

    #region Private Enumerations

    /// <summary>
    /// Each value marks the last child element consumed, not the next one expected.
    /// </summary>
    private enum LoadState
    {
      Application,
      Name,
      Location,
      Parameters,
      NoMessages,
      ProgressBar
    }
    
    #endregion
  
  } //Application

}
