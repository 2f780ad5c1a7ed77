/// <summary>
/// Contains methods to write and read xml that is passed in strings.
/// </summary>
using System.Collections.Generic;
using System;
using System.IO;
using System.Text;
using System.Security;
using System.Xml;

namespace Evritra.QualityStats.Services.Xml
{
    /// <summary>
    /// Contains methods to write and read xml that is passed in strings.
    /// </summary>
    public static class XmlString
    {
        /// <summary>
        /// Creates an xml string for the name value pair dictionary.
        /// </summary>
        /// <param name="dictionary">Name value pair dictionary.</param>
        /// <returns>XML string for the name value pair dictionary.</returns>
        public static string FromDictionary(Dictionary<string, string> dictionary)
        {
            // Delegates with root element "root" and no indentation; the same null and empty-value
            // skipping applies.
            return FromDictionary(dictionary, "root", false);
        }

        /// <summary>
        /// Creates an xml string for the name value pair dictionary.
        /// </summary>
        /// <param name="dictionary">Name value pair dictionary.</param>
        /// <param name="rootName">The parent xml node.</param>
        /// <param name="indent">True, if the XML file has to be written out in a formatted form with new line characters and indentation; otherwise false.</param>
        /// <returns>XML string for the name value pair dictionary.</returns>
        public static string FromDictionary(Dictionary<string, string> dictionary, string rootName, bool indent)
        {
            // Both arguments are checked up front, so the fallback to "root" at the start element
            // never takes effect.
            if (dictionary == null)
            {
                throw new ArgumentNullException("dictionary");
            }
            if (String.IsNullOrEmpty(rootName))
            {
                throw new ArgumentNullException("rootName", "Value cannot be null or an empty string");
            }

            StringBuilder xmlString = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            // The output is a bare fragment with no XML declaration, so it can be embedded in
            // another document or passed back to ToDictionary.
            settings.OmitXmlDeclaration = true;
            settings.Indent = indent;
            // XmlWriter writes straight into the StringBuilder; the text is complete only once the
            // writer is flushed and closed.
            using (XmlWriter xmlWriter = XmlWriter.Create(xmlString, settings))
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(String.IsNullOrEmpty(rootName) ? "root" : rootName);
                    // Each dictionary key becomes an element name, so a key that is not a valid
                    // XML name makes the writer throw.
                    WriteElements(xmlWriter, dictionary);
                    xmlWriter.WriteEndElement();
                    xmlWriter.Flush();
                    xmlWriter.Close();
                }
            }

            // With an empty dictionary the result is just the empty root element.
            return xmlString.ToString();
        }

        /// <summary>
        /// Converts an xml data string to a name value pair.
        /// </summary>
        /// <param name="xml">XML data string to parse into a name value pair.</param>
        /// <returns>XML data name value pair.</returns>
        public static Dictionary<string, string> ToDictionary(string xml)
        {
            if (String.IsNullOrEmpty(xml))
            {
                throw new ArgumentNullException("xml", "Value cannot be null or an empty string.");
            }

            // Only the direct children of the root element are read; nested elements are flattened
            // into their InnerText.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while parsing.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            // Enumerate child nodes adding them to the name value pair.
            if (doc.DocumentElement != null)
            {
                if (doc.DocumentElement.ChildNodes != null)
                {
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        // Elements with empty text are skipped, which matches WriteElements
                        // dropping empty values, so a round trip loses them silently.
                        if (!String.IsNullOrEmpty(node.Name) && !String.IsNullOrEmpty(node.InnerText))
                        {
                            // Add throws on a repeated element name, so input with duplicate
                            // children fails rather than overwriting.
                            dictionary.Add(node.Name, node.InnerText);
                        }
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Writes out all the elements in the dictionary.
        /// </summary>
        /// <param name="writer">xml writer object.</param>
        static void WriteElements(XmlWriter writer, Dictionary<string, string> dictionary)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            if (dictionary == null)
            {
                throw new ArgumentNullException("dictionary");
            }

            // Pairs with an empty key or an empty value are not written at all.
            foreach (KeyValuePair<string, string> keyvalue in dictionary)
            {
                if (!String.IsNullOrEmpty(keyvalue.Key) && !String.IsNullOrEmpty(keyvalue.Value))
                {
                    // The writer escapes the value, so ToDictionary reads back the original.
                    writer.WriteElementString(keyvalue.Key, keyvalue.Value);
                }
            }
        }
    }
}
