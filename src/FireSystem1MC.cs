/*
 * Adds a BIN form of a configuration and USB transfers with the panel to the 7000M behaviour.
 * XmlToBin walks the document depth first through WriteElement, mapping each element name to its
 * schema id. BinToXml reverses this with ReadElement against the latest schema context and can
 * move the loop elements it read into the blank template. USB calls go through usb1mc.dll with
 * file paths, and a downloaded log is parsed by the inherited OpenLOG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Schema;

namespace MideDex.UniConfig
{
    /// <summary>
    /// The System 7000-1MC. It shares the 7000M's native validation (its schema is version 1.0),
    /// log parsing and rule check, and adds the BIN form of a configuration and the panel on USB.
    /// </summary>
    internal class FireSystem1MC : FireSystemM
    {
        public override FireSystemTypes Id => FireSystemTypes.S70001MC;
        public override string DisplayName => "System 7000-1MC";

        protected override IEnumerable<string> InternalSchemas => new[]
        {
            Properties.Resources.system7000_1MC_en_10_xsd,
        };

        protected override string BlankXml => Properties.Resources.blank7000_1MC_xml;

        /// <summary>
        /// Each element is written as its schema id, its attributes (count, then name and value),
        /// its own text and its child elements (count, then each the same way). False when an
        /// element has no id in the schema.
        /// </summary>
        public bool XmlToBin(XmlSchema schema, XmlDocument xml, out byte[] bin)
        {
            // Here the mapping comes from the schema passed in, while BinToXml uses the latest
            // loaded schema, so the two directions agree only when they use the same schema.
            var mapping = new XSDMapping();
            mapping.BuildMappingInfo(schema);
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    bool written = WriteElement(bw, mapping, xml.DocumentElement);
                    // On failure the stream already holds a partial record, so it is dropped and
                    // bin is null.
                    bin = written ? ms.ToArray() : null;
                    return written;
                }
            }
        }

        /// <summary>
        /// Writes the BIN form to a temporary file, which the caller deletes.
        /// </summary>
        public bool XmlToBin(XmlSchema schema, XmlDocument xml, out string binFile)
        {
            binFile = null;
            if (!XmlToBin(schema, xml, out byte[] bin))
            {
                return false;
            }
            binFile = Program.TempFile("bin");
            File.WriteAllBytes(binFile, bin);
            return true;
        }

        /// <summary>
        /// Reads the BIN form back into XML and saves it. With addressing, the blank template gets
        /// the loop elements that the panel read. False on an unknown id or a truncated file.
        /// </summary>
        public bool BinToXml(string binFile, string xmlFile, bool addressing)
        {
            var mapping = new XSDMapping();
            mapping.BuildMappingInfo(SchemaContext.Schema);
            var xml = new XmlDocument();
            try
            {
                // A truncated file ends in EndOfStreamException from the reader, and an unknown id
                // ends in InvalidDataException from ReadElement; the catch below handles both.
                using (var br = new BinaryReader(File.OpenRead(binFile)))
                {
                    xml.AppendChild(ReadElement(br, mapping, xml));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot read the binary file: " + e.Message);
                return false;
            }

            if (addressing)
            {
                var blank = new XmlDocument();
                blank.LoadXml(BlankTemplate());
                // Each read loop is inserted before the blank's first loop, keeping document
                // order: with read loops A and B the blank becomes A, B, then its own loops, which
                // are removed next. Everything except the loops therefore comes from the blank.
                var blankLoops = blank.SelectNodes("//loop").OfType<XmlNode>().ToArray();
                foreach (XmlNode loop in xml.SelectNodes("//loop"))
                {
                    blankLoops[0].ParentNode.InsertBefore(blank.ImportNode(loop, true), blankLoops[0]);
                }
                foreach (var loop in blankLoops)
                {
                    loop.ParentNode.RemoveChild(loop);
                }
                xml = blank;
            }

            // Saved as indented UTF-8 without a byte-order mark, with \n line ends.
            using (var writer = XmlWriter.Create(xmlFile, new XmlWriterSettings
            {
                Indent = true,
                NewLineChars = "\n",
                Encoding = new System.Text.UTF8Encoding(false),
            }))
            {
                xml.Save(writer);
            }
            return true;
        }

        public bool DownloadBIN(string binFile) => usb1mc.DownloadBIN(binFile) == 0;

        public bool UploadBIN(string binFile) => usb1mc.UploadBIN(binFile) == 0;

        public bool DownloadLOG(out IEnumerable<FireSystemLog> logs)
        {
            // Null when the download fails or when OpenLOG cannot read the log.
            logs = SaveLOG(Program.Settings.PreferredLanguage, out byte[] log) ? OpenLOG(new MemoryStream(log)) : null;
            return logs != null;
        }

        public bool SaveLOG(string lang, out byte[] log)
        {
            log = null;
            // The native call writes the log into this temporary file; its bytes are read back,
            // and the file is deleted whether the call succeeded or not.
            string logFile = Program.TempFile("txt");
            if (usb1mc.DownloadLOG(logFile, lang) == 0)
            {
                log = File.ReadAllBytes(logFile);
            }
            File.Delete(logFile);
            return log != null;
        }

        /// <summary>
        /// Depth first and short-circuiting: All stops at the first child that has no id, so later
        /// siblings are not written and false reaches XmlToBin. BinaryWriter writes each string
        /// with a length prefix and each count as four bytes. For &lt;a x="1"
        /// y="2"&gt;t&lt;b/&gt;&lt;/a&gt; the record is a's id, 2, x, 1, y, 2, t, 1, then b's
        /// record: its id, 0, an empty text, 0.
        /// </summary>
        private static bool WriteElement(BinaryWriter bw, XSDMapping mapping, XmlElement element)
        {
            string id = mapping.MapName(element.Name);
            if (id == null)
            {
                return false;
            }
            bw.Write(id);
            bw.Write(element.Attributes.Count);
            foreach (XmlAttribute attr in element.Attributes)
            {
                bw.Write(attr.Name);
                bw.Write(attr.Value);
            }
            // Only XmlText nodes count, joined in order; CDATA, whitespace and comment nodes are
            // not written.
            bw.Write(string.Concat(element.ChildNodes.OfType<XmlText>().Select(t => t.Value)));
            var children = element.ChildNodes.OfType<XmlElement>().ToArray();
            bw.Write(children.Length);
            return children.All(child => WriteElement(bw, mapping, child));
        }

        /// <summary>
        /// Reads the fields in the order WriteElement wrote them. An empty text string adds no text
        /// node, so an element written without text comes back without one.
        /// </summary>
        private static XmlElement ReadElement(BinaryReader br, XSDMapping mapping, XmlDocument xml)
        {
            string id = br.ReadString();
            string name = mapping.MapId(id);
            if (name == null)
            {
                throw new InvalidDataException("Unknown element id \"" + id + "\"");
            }
            var element = xml.CreateElement(name);
            for (int n = br.ReadInt32(); n > 0; n--)
            {
                element.SetAttribute(br.ReadString(), br.ReadString());
            }
            string text = br.ReadString();
            if (text.Length > 0)
            {
                element.AppendChild(xml.CreateTextNode(text));
            }
            for (int n = br.ReadInt32(); n > 0; n--)
            {
                element.AppendChild(ReadElement(br, mapping, xml));
            }
            return element;
        }

        /// <summary>
        /// P/Invoke entries in usb1mc.dll that take ANSI path strings; the callers treat a return
        /// of 0 as success.
        /// </summary>
        private static class usb1mc
        {
            [DllImport("usb1mc.dll", EntryPoint = "downloadBIN", CharSet = CharSet.Ansi)]
            internal static extern int DownloadBIN(string binPath);
            [DllImport("usb1mc.dll", EntryPoint = "uploadBIN", CharSet = CharSet.Ansi)]
            internal static extern int UploadBIN(string binPath);
            [DllImport("usb1mc.dll", EntryPoint = "downloadLOG", CharSet = CharSet.Ansi)]
            internal static extern int DownloadLOG(string logPath, string lang);
        }
    }
}
