// Stand-in for BLSoft.XmlHelper: XmlSerializer to and from a file.
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace BLSoft
{
    public static class XmlHelper
    {
        /// <summary>Null for a missing or unreadable file.</summary>
        public static T Deserialize<T>(string path) where T : class
        {
            if (!File.Exists(path)) return null;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log("XmlHelper.Deserialize " + path, ex);
                return null;
            }
        }

        public static void Serialize<T>(T obj, string path, bool indent)
        {
            using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = indent }))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
            }
        }
    }
}
