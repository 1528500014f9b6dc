using System;
using System.IO;
using System.Xml.Serialization;

namespace Bralavia.Architecture.DataAccess.WGDB.Helpers
{
  public static class XmlSerializationHelper
  {
    //------------------------------------------------------------------------------
    // PURPOSE: Serialize an object into a XML string
    //
    // RETURNS: The XML string of the object.
    //
    public static String Serialize(Object value)
    {
      XmlSerializer _serializer;

      _serializer = new XmlSerializer(value.GetType());

      using (StringWriter _writer = new StringWriter())
      {
        _serializer.Serialize(_writer, value);

        return _writer.ToString();
      }
    } // Serialize
  } // XmlSerializationHelper
}
