/*
 * Holds the schema-driven work that each fire system shares: loading its schema versions,
 * validating a configuration against the matching one, and finding which version a document uses.
 * The constructor calls LoadSchema, which builds one SchemaContext per schema and passes each to
 * the subclass's LoadXSD. Validation is allowed only when all of them load. Validate writes the
 * document to text and passes it, with the matched version, to the subclass's NativeValidate, then
 * turns the native answer into pairs of XPath and message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace MideDex.UniConfig
{
    internal abstract class FireSystem
    {
        /// <summary>
        /// LoadSchema runs here, before any subclass constructor body, so the subclass's
        /// InternalSchemas, Id and LoadXSD are called on a partly built object and must not rely on
        /// the subclass's own fields.
        /// </summary>
        protected FireSystem()
        {
            LoadSchema();
        }
        public abstract FireSystemTypes Id { get; }
        public abstract string DisplayName { get; }
        protected abstract IEnumerable<string> InternalSchemas { get; }
        protected abstract bool LoadXSD(SchemaContext schemaContext);
        protected bool ValidationAllowed { get; set; } = false;
        protected abstract NativeReleaser NativeValidate(string xml, int version);
        private SchemaContext[] SchemaContexts = Array.Empty<SchemaContext>();
        /// <summary>
        /// Picks the context with the highest SchemaVersion: of versions 3 and 5, the 5 context. It
        /// is null when no context is loaded, and SingleOrDefault throws if two contexts share the
        /// highest version.
        /// </summary>
        public SchemaContext SchemaContext => SchemaContexts.SingleOrDefault(sc => sc.SchemaVersion == SchemaContexts.Max(sc2 => sc2.SchemaVersion));

        /// <summary>
        /// With a path, only that single file is loaded and a read failure returns early, leaving
        /// the schemas and ValidationAllowed as they were. Without a path, every built-in schema is
        /// loaded.
        /// </summary>
        public void LoadSchema(string path = null)
        {
            if (path != null)
            {
                var loaded = new SchemaContext[1];
                try
                {
                    loaded[0] = new SchemaContext();
                    loaded[0].LoadSchema(File.ReadAllText(path));
                }
                catch (Exception x)
                {
                    Console.WriteLine("Failed to load XSD file. Error = " + x.Message);
                    return;
                }
                loaded[0].Nls.SetInternal(Id);
                SchemaContexts = loaded;
            }
            else
            {
                var sList = new List<SchemaContext>(InternalSchemas.Count());
                foreach (var schema in InternalSchemas)
                {
                    var sc = new SchemaContext();
                    sc.LoadSchema(schema);
                    sc.Nls.SetInternal(Id);
                    sList.Add(sc);
                }
                SchemaContexts = sList.ToArray();
            }

            // &= rather than a short-circuit test, so every context still goes through LoadXSD
            // after one fails; a single failure turns validation off for all versions.
            bool allSucc = true;
            foreach(var c in SchemaContexts)
            {
                var stat = LoadXSD(c);
                allSucc &= stat;
            }

            ValidationAllowed = allSucc;
        }
        /// <summary>
        /// Entries are added in pairs: an XPath, empty when there is none, then a message. The two
        /// refusal cases use the same layout with an empty path.
        /// </summary>
        public void Validate(XmlDocument xml, IList<string> errorLogger)
        {
            if (!this.ValidationAllowed)
            {
                errorLogger.Add(string.Empty);
                errorLogger.Add("Validation was disabled");
                return;
            }
            var sc = FindSchemaContext(xml);
            if (sc == null)
            {
                errorLogger.Add(string.Empty);
                errorLogger.Add("Unsupported version");
                return;
            }
            string sxml;
            using (var sw = new UTF8StringWriter())
            {
                using (var xtw = XmlWriter.Create(sw, new XmlWriterSettings()
                {
                    Encoding = new UTF8Encoding(true),
                    OmitXmlDeclaration = false,
                    NewLineChars = "\n",
                    Indent = true
                }))
                {
                    xml.WriteTo(xtw);
                }
                sw.WriteLine();
                sw.Close();
                sxml = sw.ToString();
            }

            using (var vr = NativeValidate(sxml, sc.SchemaVersion))
            {
                if (vr.Data == IntPtr.Zero)
                    return;/* no error */
                // The result is a null-terminated array of pointers to ANSI strings, read as
                // message, path, message, path and so on, and i steps one pointer width per read.
                // With [m0, p0, m1, null], the first pass logs p0's XPath and m0; the second reads
                // m1, finds null where its path would be, logs an empty XPath with m1 and stops.
                // With [m0, p0, null], the second pass breaks at once.
                int i = 0;
                string xpath;
                IntPtr ptr;
                do
                {
                    xpath = string.Empty;
                    ptr = Marshal.ReadIntPtr(vr.Data, IntPtr.Size * (i++));
                    if (ptr == IntPtr.Zero)
                        break;
                    string entry = Marshal.PtrToStringAnsi(ptr);
                    const string errmsgPrefix = "errmsg ";
                    int errmsgIndex = entry.IndexOf(errmsgPrefix);
                    // Text after the first "errmsg " is kept as the message; without that marker
                    // the whole entry is used.
                    string error = errmsgIndex != -1 ? entry.Substring(errmsgIndex + errmsgPrefix.Length) : entry;
                    ptr = Marshal.ReadIntPtr(vr.Data, IntPtr.Size * (i++));
                    if (ptr != IntPtr.Zero)
                    {
                        string path = Marshal.PtrToStringAnsi(ptr);
                        const string xpstr = "XPATH: ";
                        int xpindex = path.IndexOf(xpstr);
                        if (xpindex != -1)
                        {
                            xpath = path.Substring(xpindex + xpstr.Length);
                        }
                    }
                    errorLogger.Add(xpath);
                    errorLogger.Add(error);
                }
                while (ptr != IntPtr.Zero);
            }
        }
        public abstract IEnumerable<FireSystemLog> OpenLOG(Stream stream);
        public abstract string BlankTemplate(bool fillCurrentDate = true);
        /// <summary>
        /// Returns the first context whose version node in the document equals that context's
        /// version name. Failing that, it returns the latest context when fallToLatest is set, else
        /// null.
        /// </summary>
        public SchemaContext FindSchemaContext(XmlDocument doc, bool fallToLatest = false)
        {
            foreach (var sc in SchemaContexts)
            {
                var xVersion = doc.SelectSingleNode(sc.SchemaVersionXPath);
                // Value is null for element nodes, so a match needs a version XPath that selects
                // an attribute or text node.
                if (xVersion != null && xVersion.Value == sc.SchemaVersionName)
                    return sc;
            }
            if (fallToLatest)
                return SchemaContext;
            Console.WriteLine("Unsupported schema version");
            return null;
        }
        public SchemaContext FindSchemaContext(string xmlFile, bool fallToLatest = false)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(xmlFile);
            return FindSchemaContext(doc, fallToLatest);
        }
        public SchemaContext FindSchemaContext(int version) => SchemaContexts.FirstOrDefault(sc => sc.SchemaVersion == version);
    }
}
