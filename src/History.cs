/*
 * Keeps an index of saved configurations, one HistoryEntry per id, stored as a JSON array in
 * history.json, while each configuration's XML lives in its own file named after the id. The
 * constructor loads the index. Add, Update, Delete and UpdateVersions change it only in memory, so
 * Save must be called to persist those changes. Update writes the XML file at once and Delete
 * removes it. GetDocument reads a stored XML back, and ToJson gives the browser a per-system
 * listing with display strings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace MideDex.UniConfig
{
    class History
    {
        /// <summary>
        /// Stores a DateTime as its UTC tick count, a JSON integer, rather than a date string.
        /// Reading accepts only a value the reader delivers as a long; a string or null token
        /// raises InvalidCastException, and the result is marked Utc. Writing converts to universal
        /// time first, so a local time comes back as the same instant in UTC.
        /// </summary>
        internal class TicksJsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType.GUID == typeof(DateTime).GUID;
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var value = reader.Value;
                if (value is long iTicks)
                {
                    return new DateTime(iTicks, DateTimeKind.Utc);
                }
                throw new InvalidCastException("Expecting long value for deserialization");
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value is DateTime date)
                {
                    writer.WriteValue(date.ToUniversalTime().Ticks);
                    return;
                }
                throw new InvalidCastException("The value for serialization must be a DateTime instance");
            }
        }

        /// <summary>
        /// Shape sent to the browser by ToJson: the system as its integer, with the schema version
        /// and date already turned into display strings.
        /// </summary>
        struct JSHistoryEntry
        {
            public int id;
            public int system;
            public string version;
            public string name;
            public string date;
        }

        /// <summary>
        /// Shape persisted in history.json. A schemaVersion of 0 means unknown: GetSchemaVersion
        /// returns it for missing ids, and UpdateVersions looks up a version for such entries.
        /// </summary>
        class HistoryEntry
        {
            public int id;
            public FireSystemTypes system;
            public int schemaVersion;
            public string name;
            [JsonConverter(typeof(TicksJsonConverter))]
            public DateTime date;
        }

        static readonly string jsonFileName = Program.MapPath("history.json");

        readonly Dictionary<int, HistoryEntry> entries = new Dictionary<int, HistoryEntry>();

        public History(bool openDefault = true)
        {
            if (openDefault)
            {
                try
                {
                    // Any failure is only logged and leaves the dictionary empty, so a later Save
                    // writes only the entries added since. Failures include a missing file, bad
                    // JSON, a null result from an empty file, or a repeated id in ToDictionary.
                    entries = JsonConvert.DeserializeObject<IEnumerable<HistoryEntry>>(File.ReadAllText(jsonFileName, System.Text.Encoding.UTF8)).ToDictionary(e => e.id, e => e);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error opening the history file {jsonFileName}: {e.Message}");
                }
            }
        }

        public void UpdateVersions()
        {
            // ToList takes a snapshot because the loop removes entries, and removing from the
            // dictionary while enumerating it directly would throw.
            foreach (var kv in entries.Where(e => e.Value.schemaVersion == 0 && e.Value.system == Program.FireSystem.Id).ToList())
            {
                var id = kv.Key;
                var entry = kv.Value;
                var doc = GetDocument(id);
                var schemaContext = doc != null ? Program.FireSystem.FindSchemaContext(doc, false) : null;
                // An entry whose XML cannot be loaded or matched to a schema context is dropped
                // from the index; its XML file, if any, stays on disk.
                if (schemaContext == null)
                {
                    Console.WriteLine($"Removing history entry {id}");
                    entries.Remove(id);
                    continue;
                }

                entry.schemaVersion = schemaContext.SchemaVersion;
            }
        }

        public int NewId()
        {
            int id;
            // Draws until the id is free in the index. The id is reserved only by Add, so two
            // calls before an Add can return the same id.
            do
            {
                id = Program.GenRandomInt(100000, 999999);
            }
            while (entries.ContainsKey(id));
            return id;
        }

        public int NewId(out string historyFileName)
        {
            var id = NewId();
            historyFileName = GetHistoryFileName(id);
            return id;
        }

        public bool Add(int id, string displayName, FireSystemTypes systemType, int version)
        {
            // Dictionary.Add throws on an id already present; that case returns false and keeps
            // the existing entry. No XML file is written here.
            try
            {
                entries.Add(id, new HistoryEntry
                {
                    id = id,
                    system = systemType,
                    schemaVersion = version,
                    name = displayName,
                    date = DateTime.UtcNow
                });
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool Update(int id, XmlDocument sourceDoc)
        {
            // An unknown id returns false before anything is written, so Add must come first.
            if (!entries.TryGetValue(id, out var entry))
            {
                return false;
            }

            // update history entry
            entry.date = DateTime.UtcNow;
            // If no schema context matches the document, the previous version is kept. The date
            // and version change in memory even when writing the file below fails.
            var sc = Program.FireSystem.FindSchemaContext(sourceDoc, false);
            if (sc != null)
            {
                entry.schemaVersion = sc.SchemaVersion;
            }

            // write config in history file
            var xmlSaveSettings = new XmlWriterSettings
            {
                Indent = true,
                NewLineChars = "\n",
                Encoding = new System.Text.UTF8Encoding(false), // UTF-8 no BOM
            };
            var historyFileName = GetHistoryFileName(id);
            try
            {
                using (var xml = XmlWriter.Create(historyFileName, xmlSaveSettings))
                {
                    sourceDoc.Save(xml);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable to save history file: \"" + historyFileName + "\"\nError: " + e.Message);
                return false;
            }
            return true;
        }

        public bool Delete(int id)
        {
            // The entry is removed before the file, so a failed file delete still leaves it out of
            // the index and returns false. File.Delete does not throw for a file that is already
            // gone, so that case returns true.
            if (!entries.Remove(id))
            {
                return false;
            }

            try
            {
                File.Delete(GetHistoryFileName(id));
                return true;
            }
            catch(Exception e)
            {
                Console.WriteLine("Failed to delete history file, due to " + e.Message);
                return false;
            }
        }

        public string ToJson(FireSystemTypes system)
        {
            // Only entries of the given system are listed. The date is stored in UTC and formatted
            // without conversion, day first and with a 24-hour clock.
            return JsonConvert.SerializeObject(entries.Values.Where(e => e.system == system).Select(e => new JSHistoryEntry
            {
                id = e.id,
                name = e.name,
                version = SchemaContext.VersionToString(e.schemaVersion),
                system = (int)e.system,
                date = e.date.ToString("dd-MM-yyyy HH:mm:ss")
            }));
        }

        public void Save()
        {
            try
            {
                // Writes the whole index, with dates as tick counts through TicksJsonConverter;
                // errors are only logged.
                File.WriteAllText(jsonFileName, JsonConvert.SerializeObject(entries.Values), System.Text.Encoding.UTF8);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error saving history file {jsonFileName}: {e.Message}");
            }
        }

        /// <summary>
        /// Returns null when the file is missing or not well-formed XML; UpdateVersions and the
        /// model.json request treat null as no document.
        /// </summary>
        public XmlDocument GetDocument(int id)
        {
            var xml = new XmlDocument();
            try
            {
                xml.Load(GetHistoryFileName(id));
                return xml;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to open history file for id = \"{id}\".\nError: {e.Message}");
            }
            return null;
        }

        public int GetSchemaVersion(int id)
        {
            // 0 for an unknown id, the same value as an entry whose version is not yet known.
            return entries.TryGetValue(id, out var entry) ? entry.schemaVersion : 0;
        }

        static string GetHistoryFileName(int id)
        {
            // For example, id 123456 maps to MapPath("123456.xml").
            return Program.MapPath($"{id}.xml");
        }
    }
}
