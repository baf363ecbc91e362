// Stand-in for the TelraLin server's XML answers: a <Data> root holding one element per record,
// named after the object, with one child element per field (the shape RestApiClient parses).
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace TelraLin.Stubs.TelraLinServer
{
    internal static class Xml
    {
        public static string Rows(IEnumerable<KeyValuePair<string, IEnumerable<KeyValuePair<string, string>>>> rows)
        {
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(new StringWriter(sb), new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("Data");
                foreach (var row in rows)
                {
                    writer.WriteStartElement(row.Key);
                    foreach (var cell in row.Value)
                    {
                        writer.WriteElementString(cell.Key, cell.Value ?? "");
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>&lt;Error&gt;&lt;Message&gt;...&lt;/Message&gt;&lt;/Error&gt; for a statement the server refuses.</summary>
        public static string Error(string message)
        {
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(new StringWriter(sb), new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("Error");
                writer.WriteElementString("Message", message ?? "");
                writer.WriteEndElement();
            }
            return sb.ToString();
        }

        public static string Row(string element, IEnumerable<KeyValuePair<string, string>> cells) =>
            Rows(new[] { new KeyValuePair<string, IEnumerable<KeyValuePair<string, string>>>(element, cells) });
    }
}
