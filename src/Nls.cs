/*
 * Collects translated texts from built-in JSON resources, loaded XML schemas or external .xsd and
 * JSON files, and merges them into one table keyed by text id and then by two-letter language
 * code. A Source records where its texts come from, which languages it offers, and which of those
 * are selected by index. Setting Sources stores the list and rebuilds JSON through Generate at
 * once, so JSON shows the sources as they were at that moment. Generate picks one source per
 * language and reads its entries through EnumJson or EnumSchema.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MideDex.UniConfig.Properties;

namespace MideDex.UniConfig
{
    class Nls
    {
        /// <summary>
        /// Decides how Generate reads sourceObject: Internal holds JSON text, ActiveSchema holds an
        /// XmlSchema, and External holds a file path.
        /// </summary>
        public enum SourceTypes
        {
            Internal,
            ActiveSchema,
            External
        }

        /// <summary>
        /// selectedLanguages holds positions in availableLanguages, not names, so the two must stay
        /// in step; with availableLanguages [en, de], selecting de stores index 1. Being a struct,
        /// its methods change only the copy they are called on.
        /// </summary>
        public struct Source
        {
            public SourceTypes type;
            public object sourceObject;
            public IEnumerable<string> availableLanguages;
            public IEnumerable<int> selectedLanguages;
            /// <summary>
            /// A name that is not offered changes nothing. The indices pass through a HashSet, so
            /// duplicates cannot arise, and selectedLanguages is replaced by a new array only when
            /// the set actually changes.
            /// </summary>
            public void SelectLanguage(string lang, bool select = true)
            {
                var langIndex = availableLanguages.IndexOf(lang);
                if(langIndex < 0) { return; }
                var lastLanguages = selectedLanguages != null ? new HashSet<int>(selectedLanguages) : new HashSet<int>();
                if(select ? lastLanguages.Add(langIndex) : lastLanguages.Remove(langIndex))
                {
                    selectedLanguages = lastLanguages.ToArray();
                }
            }
            /// <summary>
            /// Selecting all yields the indices 0 to count-1, so three languages give [0, 1, 2];
            /// deselecting leaves an empty array, not null.
            /// </summary>
            public void SelectAllLanguages(bool select = true)
            {
                selectedLanguages = select
                ? Enumerable.Range(0, availableLanguages.Count()).ToArray()
                : new int[0];
            }

            /// <summary>
            /// Any system type other than the two listed throws. The JSON string itself is kept as
            /// sourceObject and is parsed again by Generate.
            /// </summary>
            public static Source GetInternal(FireSystemTypes fireSystemType, bool selectAllLangs = false)
            {
                string json;
                switch (fireSystemType)
                {
                    case FireSystemTypes.S7000M:
                        json = Resources.system7000M_nls;
                        break;
                    case FireSystemTypes.S70001MC:
                        json = Resources.system7000_1MC_nls;
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported NLS");
                }

                var nlsInfo = new Source
                {
                    type = SourceTypes.Internal,
                    sourceObject = json,
                    availableLanguages = GetLanguagesFromJson(json),
                    selectedLanguages = Enumerable.Empty<int>()
                };

                if (selectAllLangs) { nlsInfo.SelectAllLanguages(); }
                return nlsInfo;
            }

            /// <summary>
            /// Offers at most the one language named by the schema's xml:lang. Without that
            /// attribute the single entry is null, and Generate skips it.
            /// </summary>
            public static Source GetSchema(XmlSchema schema, bool selectAllLangs = false)
            {
                var nlsInfo = new Source
                {
                    type = SourceTypes.ActiveSchema,
                    sourceObject = schema,
                    availableLanguages = new[] { GetLanguageFromSchema(schema) },
                    selectedLanguages = Enumerable.Empty<int>()
                };

                if (selectAllLangs) { nlsInfo.SelectAllLanguages(); }
                return nlsInfo;
            }

            /// <summary>
            /// Only the path is kept: languages are read from the file now, but its texts are read
            /// from disk again each time Generate runs.
            /// </summary>
            public static Source GetExternal(string file, bool selectAllLangs = false)
            {
                var nlsInfo = new Source
                {
                    type = SourceTypes.External,
                    sourceObject = file,
                    availableLanguages = GetLanguagesFromFile(file),
                    selectedLanguages = Enumerable.Empty<int>()
                };
                if (selectAllLangs) { nlsInfo.SelectAllLanguages(); }
                return nlsInfo;
            }
        }

        readonly List<Source> m_Sources = new List<Source>();

        /// <summary>
        /// Each Set method replaces all sources with a single source that has every language
        /// selected, which also rebuilds JSON through the Sources setter.
        /// </summary>
        public void SetInternal(FireSystemTypes fireSystemType)
        {
            Sources = new[]
            {
                Source.GetInternal(fireSystemType, true)
            };
        }

        public void SetSchema(XmlSchema schema)
        {
            Sources = new[]
            {
                Source.GetSchema(schema, true)
            };
        }

        public void SetExternal(string file)
        {
            Sources = new[]
            {
                Source.GetExternal(file, true)
            };
        }

        /// <summary>
        /// Reduces the culture name to its two-letter code, so en-GB becomes en. Returns null when
        /// the attribute is absent; an unknown culture name makes the CultureInfo constructor
        /// throw.
        /// </summary>
        public static string GetLanguageFromSchema(XmlSchema schema)
        {
            var langAttr = schema.UnhandledAttributes?.FirstOrDefault(attr => attr.Name == "xml:lang");
            return langAttr == null ? null : new CultureInfo(langAttr.Value).TwoLetterISOLanguageName;
        }

        /// <summary>
        /// Only the first property is inspected, so it must list every language. For {"ok":
        /// {"en-US": "OK", "de": "Gut"}} the result is [en, de]; any other shape gives an empty
        /// sequence.
        /// </summary>
        public static IEnumerable<string> GetLanguagesFromJson(string json)
        {
            var obj = JsonConvert.DeserializeObject(json) as JObject;
            if (obj != null)
            {
                var entry = obj.First as JProperty;
                if (entry != null)
                {
                    var val = entry.Value as JObject;
                    if (val != null)
                    {
                        return val.Children().Cast<JProperty>().Select(p => new CultureInfo(p.Name).TwoLetterISOLanguageName).ToArray();
                    }
                }
            }
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// The reader is chosen by extension, ignoring case, and anything but .xsd is read as JSON.
        /// Every exception, such as a missing file or bad content, ends in an empty result, as does
        /// a schema without xml:lang.
        /// </summary>
        public static IEnumerable<string> GetLanguagesFromFile(string filePath)
        {
            try
            {
                var extension = Path.GetExtension(filePath).ToLower();
                if (extension == ".xsd")
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        var schemaLang = GetLanguageFromSchema(XmlSchema.Read(stream, null));
                        if (schemaLang != null) { return new[] { schemaLang }; }
                    }
                }
                else
                {
                    return GetLanguagesFromJson(File.ReadAllText(filePath));
                }
            }
            catch
            {
                // noop
            }
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// The setter treats null as no sources and regenerates JSON. Selection changes made later
        /// are not reflected in JSON until Sources is set again.
        /// </summary>
        public IEnumerable<Source> Sources
        {
            get
            {
                return m_Sources;
            }
            set
            {
                m_Sources.Clear();
                if (value != null) { m_Sources.AddRange(value); }
                JSON = JsonConvert.SerializeObject(Generate(Sources));
            }
        }

        /// <summary>
        /// A language selected in two sources appears only once.
        /// </summary>
        public IEnumerable<string> Languages
        {
            get
            {
                var langs = new HashSet<string>();
                foreach (var nlsSource in m_Sources)
                {
                    foreach (var index in nlsSource.selectedLanguages)
                    {
                        langs.Add(nlsSource.availableLanguages.ElementAt(index));
                    }
                }
                return langs;
            }
        }

        public string JSON { get; private set; }

        /// <summary>
        /// When several sources select the same language, the last one wins. With [internal en+de,
        /// external en], English comes from the external file and German from the internal
        /// resource. Each chosen source is then read for that language alone and merged into a
        /// table sorted by id. Null or empty input gives an empty table, sources without a
        /// selection are ignored, and empty language names are skipped.
        /// </summary>
        public static SortedDictionary<string, Dictionary<string, string>> Generate(IEnumerable<Source> sources)
        {
            var dict = new SortedDictionary<string, Dictionary<string, string>>();
            if (sources == null || !sources.Any()) { return dict; }

            var langs = new Dictionary<string, Source>();
            foreach (var nls in sources)
            {
                if (nls.selectedLanguages == null) { continue; }
                foreach (var s in nls.selectedLanguages)
                {
                    var lang = nls.availableLanguages.ElementAt(s);
                    if (string.IsNullOrEmpty(lang)) { continue; }
                    if (langs.ContainsKey(lang))
                    {
                        langs[lang] = nls;
                    }
                    else
                    {
                        langs.Add(lang, nls);
                    }
                }
            }

            foreach (var sourceEntry in langs)
            {
                var nls = sourceEntry.Value;
                IEnumerable<Tuple<string, string>> entries;
                // The Internal and External readers are drained with ToArray inside their using
                // blocks, because the enumerators are lazy and would otherwise read from a
                // disposed reader.
                switch(nls.type)
                {
                    case SourceTypes.Internal:
                        {
                            using (TextReader reader = new StringReader(nls.sourceObject as string))
                            {
                                entries = EnumJson(reader, sourceEntry.Key).ToArray();
                            }
                            break;
                        }
                    case SourceTypes.ActiveSchema:
                        {
                            var schema = nls.sourceObject as XmlSchema;
                            entries = EnumSchema(schema);
                            break;
                        }
                    case SourceTypes.External:
                        {
                            var filePath = nls.sourceObject as string;
                            // This continue moves on to the next language, not merely out of the
                            // switch.
                            if (string.IsNullOrEmpty(filePath)) { continue; }
                            using (TextReader reader = new StreamReader(filePath))
                            {
                                var extension = Path.GetExtension(filePath).ToLower();
                                if (extension == ".xsd")
                                {
                                    var data = XmlSchema.Read(reader, null);
                                    entries = EnumSchema(data).ToArray();
                                }
                                else
                                {
                                    entries = EnumJson(reader, sourceEntry.Key).ToArray();
                                }
                            }
                            break;
                        }
                    // An unknown source type ends the merge and returns the table built so far.
                    default:
                        return dict;
                }

                foreach (var entry in entries)
                {
                    // A schema element or value without an id has no key.
                    if (entry.Item1 == null) { continue; }
                    Dictionary<string, string> listing;
                    // A new id starts its own language map. An id already seen from another
                    // language gains a column, and the same id twice in one language keeps the
                    // later text.
                    if (!dict.TryGetValue(entry.Item1, out listing))
                    {
                        listing = new Dictionary<string, string> { { sourceEntry.Key, entry.Item2 } };
                        dict.Add(entry.Item1, listing);
                    }
                    else
                    {
                        if (listing.ContainsKey(sourceEntry.Key))
                        {
                            listing[sourceEntry.Key] = entry.Item2;
                        }
                        else
                        {
                            listing.Add(sourceEntry.Key, entry.Item2);
                        }
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Walks the schema depth-first and yields pairs of (id, text). Each element gives its id
        /// and name, followed by the contents of its inline type, and each enumeration facet of a
        /// simple type restricted from token or string gives its id and value. Named type
        /// references are not followed. A null or unrecognised object yields nothing, which ends
        /// the recursion.
        /// </summary>
        static IEnumerable<Tuple<string, string>> EnumSchema(XmlSchemaObject obj)
        {
            // Go through children
            var schema = obj as XmlSchema;
            if(schema != null)
            {
                foreach (var item in schema.Items)
                {
                    foreach (var it in EnumSchema(item)) { yield return it; }
                }
                yield break;
            }

            // Element groups
            var group = obj as XmlSchemaGroup;
            if (group != null)
            {
                foreach(var it in EnumSchema(group.Particle)) { yield return it; }
                yield break;
            }

            // Complex types
            var complexType = obj as XmlSchemaComplexType;
            if (complexType != null)
            {
                foreach (var it in EnumSchema(complexType.Particle)) { yield return it; }
                yield break;
            }

            // Text values
            var simpleType = obj as XmlSchemaSimpleType;
            if (simpleType != null) {
                var restriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
                if(restriction != null)
                {
                    if(restriction.BaseTypeName.Name == "token" ||
                        restriction.BaseTypeName.Name == "string")
                        {
                            foreach (var facet in restriction.Facets) {
                                var enumeration = facet as XmlSchemaEnumerationFacet;
                                if(enumeration != null) { yield return new Tuple<string,string>(enumeration.Id, enumeration.Value); }
                            }
                            yield break;
                        }
                }
            }

            // Element declarations
            var element = obj as XmlSchemaElement;
            if (element != null)
            {
                yield return new Tuple<string, string>(element.Id, element.Name);
                foreach (var it in EnumSchema(element.SchemaType)) { yield return it; }
                yield break;
            }

            var sequence = obj as XmlSchemaSequence;
            if (sequence != null)
            {
                foreach (var it in sequence.Items) { foreach (var item in EnumSchema(it)) {  yield return item; } }
                yield break;
            }

            var choice = obj as XmlSchemaChoice;
            if (choice != null)
            {
                foreach (var it in choice.Items) { foreach (var item in EnumSchema(it)) { yield return item; } }
            }
        }

        /// <summary>
        /// Yields text only for the exact language key given, so for {"ok": {"en": "OK"}} and
        /// language de nothing is yielded.
        /// </summary>
        static IEnumerable<Tuple<string, string>> EnumJson(TextReader reader, string language)
        {
            var serializer = new JsonSerializer();
            var deserialized = serializer.Deserialize(reader, typeof(SortedDictionary<string, Dictionary<string, string>>)) as SortedDictionary<string, Dictionary<string, string>>;
            foreach (var d in deserialized)
            {
                string text;
                if (d.Value.TryGetValue(language, out text))
                {
                    yield return new Tuple<string, string>(d.Key, text);
                }
            }
        }
    }
}
