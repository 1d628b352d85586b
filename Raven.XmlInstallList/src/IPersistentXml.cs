/*
 * Objects read themselves from an XmlReader, reporting success, and write to an XmlWriter.
 */
using System.Xml;

namespace Raven.XmlInstallList {

  public interface IPersistentXml
  {
    bool Load(XmlReader reader);
    void Save(XmlWriter writer);
  }

}
