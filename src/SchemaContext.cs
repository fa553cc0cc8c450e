/*
 * Loads XSD text and requires its root element's type to carry a SchemaVersion attribute with a
 * fixed value. From it, the code derives the version number, the XPath of that attribute, a name
 * tree, and two JSON documents produced by XSLT. Versions are packed with the major part in bits 8
 * to 15 and the minor part in bits 0 to 7; V10 and V11 use this encoding, and the two conversion
 * methods read and write it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;

using MideDex.UniConfig.Properties;

namespace MideDex.UniConfig
{
    class SchemaContext
    {
        /// <summary>
        /// 1.0 is 1 &lt;&lt; 8 = 256 and 1.1 is 257, matching what StringToVersion produces.
        /// </summary>
        internal const int
            V10 = 1 << 8,
            V11 = V10 + 1;

        public void LoadSchema(string xsd)
        {
            using (var sreader = new StringReader(xsd))
            {
                // Schema is assigned before the checks. If a check throws, Schema already holds
                // the new schema while the other properties keep their earlier values.
                Schema = XmlSchema.Read(sreader, null);
            }

            XmlSchemaAttribute fixedVerAttr = null;
            // Exactly one top-level element is expected. More than one makes SingleOrDefault
            // throw, and none leads to the InvalidDataException below.
            var element = Schema.Items.OfType<XmlSchemaElement>().SingleOrDefault();
            if(element != null)
            {
                var rootType = Schema.Items.OfType<XmlSchemaComplexType>().SingleOrDefault(x => x.Name == element.SchemaTypeName.Name);
                if(rootType != null)
                {
                    fixedVerAttr = rootType.Attributes.OfType<XmlSchemaAttribute>().SingleOrDefault(a => a.Id == "SchemaVersion");
                }
            }
            if(fixedVerAttr == null)
            {
                throw new InvalidDataException("Cannot locate the SchemaVersion attribute on the root node");
            }

            if(string.IsNullOrEmpty(fixedVerAttr.FixedValue))
            {
                throw new InvalidDataException("The SchemaVersion XSD attribute does not have a \"fixed\" attribute");
            }

            // gets the XPath for the latest schema version
            SchemaVersionXPath = "/" + element.Name + "/@" + fixedVerAttr.Name;

            // calculates into a 32-bit number 8-bit major, 8-bit minor
            SchemaVersion = StringToVersion(fixedVerAttr.FixedValue);

            NameTree = NameTreeEntry.Generate(Schema);


            // Runs an XSLT over the original xsd text, not over the parsed Schema, and returns the
            // output as a string.
            string Transform(string xslt) {
                using (var strXsltRdr = new StringReader(xslt))
                using (var xsltRdr = XmlReader.Create(strXsltRdr))
                {
                    var compiledXslt = new XslCompiledTransform();
                    compiledXslt.Load(xsltRdr);

                    using (var strXmlRdr = new StringReader(xsd))
                    using (var xmlRdr = XmlReader.Create(strXmlRdr))
                    {
                        using (var sw = new StringWriter())
                        {
                            compiledXslt.Transform(xmlRdr, null, sw);
                            sw.Close();
                            return sw.ToString();
                        }
                    }
                }
            }

            SchemaJSON = Transform(Resources.xsd2json_xslt);
            ReferencesJSON = Transform(Resources.references_xslt);
        }

        public XmlSchema Schema { get; private set; }

        public NameTreeEntry NameTree { get; private set; }

        public string SchemaJSON { get; private set; }
        public string ReferencesJSON { get; private set; }

        public Nls Nls { get; } = new Nls();

        public int SchemaVersion { get; private set; }
        
        internal string SchemaVersionXPath { get; private set; }

        public string SchemaVersionName
        {
            get { return VersionToString(SchemaVersion); }
        }

        public static string VersionToString(int version)
        {
            return string.Format("{0}.{1}", (version >> 8) & 0xff, version & 0xff);
        }

        public static int StringToVersion(string s)
        {
            // Only digits, one dot, then digits are accepted, so 1.0.2 or v1.0 throw.
            if (!Regex.IsMatch(s, @"^\d+\.\d+$"))
            {
                throw new InvalidDataException("The SchemaVersion's fixed value does not conform to the expected format");
            }
            var parts = s.Split(new[] { '.' }, 2).Select(f => int.Parse(f)).ToArray();
            // Each part keeps only its low 8 bits: 2.3 gives 0x203 = 515, while in 1.300 the minor
            // becomes 300 & 0xff = 44.
            return ((parts[0] & 0xff) << 8) | (parts[1] & 0xff);
        }

    }
}
