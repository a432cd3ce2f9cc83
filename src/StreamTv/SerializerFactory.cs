/*
 * Converts objects to and from XML text with XmlSerializer, using UTF-8 byte arrays in a
 * MemoryStream as the bridge between string and stream.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace StreamTv2
{
  internal static class SerializerFactory
  {
    /// <summary>
    /// Returns null instead of throwing when serialization fails, including when pObject is null,
    /// since GetType then throws inside the try.
    /// </summary>
    public static string SerializeObject(object pObject)
    {
      try
      {
        string xmlizedString = null;
        MemoryStream memoryStream = new MemoryStream();
        var xs = new XmlSerializer(pObject.GetType());
        var xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
        xs.Serialize(xmlTextWriter, pObject);
        memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
        xmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
        return xmlizedString;
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Unlike SerializeObject, errors here are not caught: malformed XML or a null string throws to
    /// the caller, and the result must be cast to ofObject.
    /// </summary>
    public static object DeserializeObject(string pXmlizedString, Type ofObject)
    {
      XmlSerializer xs = new XmlSerializer(ofObject);
      MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(pXmlizedString));
      var xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
      return xs.Deserialize(memoryStream);
    }

    private static string UTF8ByteArrayToString(byte[] characters)
    {      
      UTF8Encoding encoding = new UTF8Encoding();
      string constructedString = encoding.GetString(characters);
      return (constructedString);
    }

    private static byte[] StringToUTF8ByteArray(string pXmlString)
    {
      UTF8Encoding encoding = new UTF8Encoding();
      byte[] byteArray = encoding.GetBytes(pXmlString);
      return byteArray;
    }
  }
}
