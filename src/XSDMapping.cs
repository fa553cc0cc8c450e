/*
 * Builds two lookups between the id and name attributes of schema elements by walking the schema
 * tree. The walk goes through sequences, element inline types, complex type particles, groups and
 * choices. The public BuildMappingInfo clears both maps first, so it must run before MapId or
 * MapName, and each call replaces the earlier mapping. A lookup that misses prints a message and
 * returns null.
 */
using System.Xml.Schema;
using System.Collections.Generic;

namespace MideDex.UniConfig
{
    class XSDMapping
    {
        private readonly Dictionary<string, string> IdToName = new Dictionary<string, string>();
        private readonly Dictionary<string, string> NameToId = new Dictionary<string, string>();

        public XSDMapping()
        {
        }

        public void BuildMappingInfo(XmlSchema schema)
        {
            IdToName.Clear();
            NameToId.Clear();

            if (schema != null)
                BuildMappingInfo(schema.Items);
        }

        /// <summary>
        /// Dispatches on the concrete type. Kinds not tested here (all, any, simple types) and null
        /// fall through and are skipped, which also covers an element without an inline type.
        /// </summary>
        private void BuildMappingInfo(XmlSchemaAnnotated annotated)
        {
            XmlSchemaSequence sequence = annotated as XmlSchemaSequence;
            if (sequence != null)
                BuildMappingInfo(sequence.Items);
            else {
                XmlSchemaElement element = annotated as XmlSchemaElement;
                if (element != null) {
                    // A later element with the same Id or Name overwrites the earlier entry, so
                    // the two maps need not stay inverse to each other. An element without an id
                    // or a name (a ref) is not mapped.
                    if (element.Id != null && element.Name != null) {
                        IdToName[element.Id] = element.Name;
                        NameToId[element.Name] = element.Id;
                    }
                    // Only the inline type is walked here. Named top-level types are reached when
                    // they appear in schema.Items.
                    BuildMappingInfo(element.SchemaType);
                }
                else {
                    XmlSchemaComplexType complexType = annotated as XmlSchemaComplexType;
                    if (complexType != null)
                        BuildMappingInfo(complexType.Particle);
                    else {
                        XmlSchemaGroup group = annotated as XmlSchemaGroup;
                        if (group != null)
                            BuildMappingInfo(group.Particle);
                        else {
                            XmlSchemaChoice choice = annotated as XmlSchemaChoice;
                            if (choice != null)
                                BuildMappingInfo(choice.Items);
                        }
                    }
                }
            }
        }

        private void BuildMappingInfo(XmlSchemaObjectCollection objects)
        {
            foreach (XmlSchemaObject obj in objects) {
                // Objects that are not XmlSchemaAnnotated become null and are ignored by the
                // dispatch.
                BuildMappingInfo(obj as XmlSchemaAnnotated);
            }
        }

        public string MapId(string id)
        {
            // A null id throws ArgumentNullException from the dictionary lookup.
            if (IdToName.TryGetValue(id, out string name))
                return name;
            else {
                System.Console.WriteLine($"Cannot find id mapping for \"{id}\"");
                return null;
            }
        }

        public string MapName(string name)
        {
            if (NameToId.TryGetValue(name, out string id))
                return id;
            else {
                System.Console.WriteLine($"Cannot find id mapping for \"{name}\"");
                return null;
            }
        }
    }
}
