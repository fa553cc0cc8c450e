using System.Linq;
using System.Xml;

namespace MideDex.UniConfig
{
    /// <summary>
    /// The editor keeps its own view state on elements as attributes named ui-*. They are saved
    /// as data-ui-* and given back to the editor as ui-*.
    /// </summary>
    static class DataUI
    {
        const string EditorPrefix = "ui-";
        const string SavedPrefix = "data-ui-";

        public static void EncodeDataUI(XmlElement element)
        {
            Rename(element, EditorPrefix, SavedPrefix);
        }

        public static void DecodeDataUI(XmlElement element)
        {
            Rename(element, SavedPrefix, EditorPrefix);
        }

        static void Rename(XmlElement element, string from, string to)
        {
            foreach (var attr in element.Attributes.OfType<XmlAttribute>().Where(a => a.Name.StartsWith(from)).ToArray())
            {
                element.RemoveAttributeNode(attr);
                element.SetAttribute(to + attr.Name.Substring(from.Length), attr.Value);
            }
            foreach (var child in element.ChildNodes.OfType<XmlElement>())
            {
                Rename(child, from, to);
            }
        }
    }
}
