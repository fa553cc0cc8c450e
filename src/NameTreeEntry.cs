/*
 * Builds from an XmlSchema a tree of element names in declaration order, where each node keeps its
 * children in the parallel lists Keys and Values. Generate indexes the schema's named complex
 * types and groups, then walks every top-level item from an unnamed root. An element adds a child
 * node and descends into the sequence of its inline or named complex type. Choices, sequences and
 * group references add their elements to the current node. GetOrder maps names to their positions
 * among a node's Keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;

namespace MideDex.UniConfig
{
    class NameTreeEntry
    {
        /// <summary>
        /// Values[i] is the subtree for the element named Keys[i]. Both lists stay null until the
        /// first Push, so a node without child elements has neither, and a name may appear more
        /// than once.
        /// </summary>
        internal List<string> Keys;
        internal List<NameTreeEntry> Values;

        public NameTreeEntry Value(string key)
        {
            // IndexOf gives the first match or -1, and ElementAtOrDefault(-1) returns null, so an
            // unknown key yields null and a repeated key its first subtree.
            return Values.ElementAtOrDefault(Keys.IndexOf(key));
        }

        public static NameTreeEntry Generate(XmlSchema schema)
        {
            if(schema == null)
            {
                return null;
            }

            // Complex types and groups share one dictionary keyed by name, so a type and a group
            // with the same name make Add throw.
            var complexTypes = new Dictionary<string, XmlSchemaAnnotated>();
            foreach (var i in schema.Items.OfType<XmlSchemaComplexType>())
            {
                complexTypes.Add(i.Name, i);
            }
            foreach (var i in schema.Items.OfType<XmlSchemaGroup>())
            {
                complexTypes.Add(i.Name, i);
            }

            var firstNode = new NameTreeEntry();
            foreach (var i in schema.Items)
            {
                GetObjectCollectionSequenceOrder(firstNode, i, complexTypes);
            }
            return firstNode;
        }

        private void Push(string name, NameTreeEntry pc)
        {
            if(Keys == null)
            {
                Keys = new List<string>();
                Values = new List<NameTreeEntry>();
            }
            Keys.Add(name);
            Values.Add(pc);
        }

        private static void GetObjectCollectionSequenceOrder(NameTreeEntry parent, XmlSchemaObject obj, IDictionary<string, XmlSchemaAnnotated> complexTypes)
        {
            if (obj is XmlSchemaElement elem)
            {
                var entry = new NameTreeEntry();
                parent.Push(elem.Name, entry);
                XmlSchemaAnnotated schemaType = elem.SchemaType;
                // A named type is looked up by local name only. A built-in type such as xs:string
                // is not in the dictionary, so the element stays a leaf.
                if(schemaType == null && !complexTypes.TryGetValue(elem.SchemaTypeName.Name, out schemaType))
                {
                    return;
                }
                // Only a sequence particle is followed. A type whose content is a choice, an all
                // group or derived content adds no children.
                if (schemaType is XmlSchemaComplexType ct && ct.Particle is XmlSchemaSequence child && child.Items.Count > 0)
                {
                    foreach (XmlSchemaObject childObj in child.Items)
                    {
                        GetObjectCollectionSequenceOrder(entry, childObj, complexTypes);
                    }
                }
            }
            else if (obj is XmlSchemaChoice choice)
            {
                foreach (XmlSchemaObject childObj in choice.Items)
                {
                    GetObjectCollectionSequenceOrder(parent, childObj, complexTypes);
                }
            }
            else if (obj is XmlSchemaSequence seq)
            {
                foreach (XmlSchemaObject childObj in seq.Items)
                {
                    GetObjectCollectionSequenceOrder(parent, childObj, complexTypes);
                }
            }
            else if(obj is XmlSchemaGroupRef groupRef && complexTypes.TryGetValue(groupRef.RefName.Name, out var group))
            {
                if (group is XmlSchemaGroup schemaGroup)
                {
                    GetObjectCollectionSequenceOrder(parent, schemaGroup.Particle, complexTypes);
                }

            }
        }

        internal IEnumerable<int> GetOrder(IEnumerable<string> names)
        {
            // Each result is the name's index in Keys, or -1 when absent. For a name found more
            // than once, the first index is used and all its indices are kept in d.
            int[] r = new int[names.Count()];
            var d = new Dictionary<int, int[]> ();

            int i = 0;
            foreach (var name in names)
            {
                var v = Keys.IndicesOf(name);
                if(v.Count() == 1)
                {
                    r[i] = v.First();
                }
                else
                {
                    var a = v.ToArray();
                    switch (a.Length)
                    {
                        case 0:
                            r[i] = -1;
                            break;
                        case 1:
                            r[i] = a[0];
                            break;
                        default:
                            r[i] = a[0];
                            d.Add(i, a);
                            break;
                    }
                }
                ++i;
            }
            if(d.Count > 0)
            {
                // if ambiguous, try interpolate
                foreach (var ambiguous in d)
                {
                    // For each ambiguous name, consecutive index pairs are scanned, and when any
                    // result already holds an index strictly between a pair, the later index of
                    // that pair is taken. Example: Keys A, B, A and names A, B, with IndicesOf
                    // giving 0 and 2 for A. A first gets 0 and B gets 1. Since 1 lies between 0
                    // and 2, A becomes 2, giving 2, 1.
                    bool done = false;
                    for (int ix = 0, ixl = ambiguous.Value.Length; ix < ixl -1 && !done; ix++)
                    {
                        int i0 = ambiguous.Value[ix];
                        int i1 = ambiguous.Value[ix + 1];
                        for (int ipos = i0 + 1; ipos < i1 && !done; ipos++)
                        {
                            if(r.Contains(ipos))
                            {
                                r[ambiguous.Key] = i1;
                                done = true;
                            }
                        }
                    }
                }
            }
            return r;
        }
    }
}
