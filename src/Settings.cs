/*
 * Holds user options and per-system defaults. They are loaded from settings.json in the user's
 * application data folder at construction and written back by Save. Json.NET serializes the public
 * fields and properties, including the nested system objects, and PopulateObject fills the same
 * members on load. The web settings page passes its form values in through FromFormData.
 */
using System;
using System.Web;
using System.Collections.Specialized;
using Newtonsoft.Json;
using System.IO;

namespace MideDex.UniConfig
{
    class Settings
    {

        /// <summary>
        /// Static, so the path is fixed when the class is first used, under the folder
        /// Program.MapPath uses.
        /// </summary>
        static readonly string jsonFileName = Program.MapPath("settings.json");

        public class SystemSettings
        {
            // XML Config File
            public string DefaultXmlFileName { get; set; }
        }

        public class Settings7000M : SystemSettings
        {
            public string TimeZone { get; set; } = "Europe/Sofia";
            public string LanguageFile { get; set; } = "bui-data-en.bin";
        }

        public class Settings7000_1MC : SystemSettings
        {
            // Binary Data File
            public string DefaultBinFileName { get; set; } = "7000-1mc-config.bin";
        }

        // General settings

        // Autosave Interval as Minutes
        public int m_AutoSaveInterval = 5;
        /// <summary>
        /// Private, so Json.NET writes and reads it only through the public ValidationProvider
        /// property.
        /// </summary>
        private ValidationProviders m_ValidationProvider = ValidationProviders.System;

        // True if we are to show the XML Tree view
        public bool m_ShowNavPane = true;
        public bool m_SyncGraphNavPane = true;
        public bool m_IsolateNavPane;

        // Preferred language for translation
        public string PreferredLanguage { get; set; } = "en";

        /// <summary>
        /// Outside developer mode the getter reports System whatever is stored, so a save made then
        /// writes System into the file.
        /// </summary>
        public ValidationProviders ValidationProvider
        {
            get
            {
                if (!DeveloperMode) { return ValidationProviders.System; }
                return m_ValidationProvider;
            }
            set
            {
                m_ValidationProvider = value;
            }
        }

        public bool DeveloperMode { get; set; }

        /// <summary>
        /// These objects exist before loading. PopulateObject fills their members from the file,
        /// and members absent from the file keep these defaults.
        /// </summary>
        public Settings7000M m_sys7000M = new Settings7000M
        {
            DefaultXmlFileName = "7000M-full-system.xml"
        };

        public Settings7000_1MC m_sys7000_1MC = new Settings7000_1MC
        {
            DefaultXmlFileName = "7000-1MC-full-system.xml"
        };

        /// <summary>
        /// A missing file leaves the defaults in place. A file that fails to parse is reported on
        /// the console and may leave the settings partly filled.
        /// </summary>
        public Settings(bool openDefault = true)
        {
            if (openDefault && File.Exists(jsonFileName))
            {
                try
                {
                    JsonConvert.PopulateObject(
                        File.ReadAllText(jsonFileName),
                    this);
                }
                catch(Exception err)
                {
                    Console.WriteLine("Error opening the settings file " + jsonFileName + ": " + err.Message);
                }
            }
        }

        /// <summary>
        /// Write errors are printed to the console and not rethrown.
        /// </summary>
        public void Save()
        {
            try
            {
                File.WriteAllText(jsonFileName, JsonConvert.SerializeObject(this));
            }
            catch (Exception err)
            {
                Console.WriteLine("Error saving settings file " + jsonFileName + ": " + err.Message);
            }
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// A value missing from the form keeps its setting; an unchecked box is missing too and
        /// turns its setting off.
        /// </summary>
        public void FromFormData(NameValueCollection q)
        {
            // autosave-interval
            if (int.TryParse(q["autosave-interval"], out var autoSaveInterval)) m_AutoSaveInterval = autoSaveInterval;

            // validation-provider
            if (Enum.TryParse(q["validation-provider"], out ValidationProviders validationProvider)) m_ValidationProvider = validationProvider;

            // navpane-show
            m_ShowNavPane = (q["navpane-show"] == "on");

            // sync-graph-nav-pane
            m_SyncGraphNavPane = (q["sync-graph-nav-pane"] == "on");

            // isolate-nav-pane
            m_IsolateNavPane = (q["isolate-nav-pane"] == "on");

            // preferred-language
            PreferredLanguage = q["preferred-language"] ?? PreferredLanguage;

            // file names and other settings
            switch (Program.FireSystem.Id)
            {
                // Only the current system's file settings are taken from the form; the other
                // system's settings stay as they were.
                case FireSystemTypes.S7000M:
                    m_sys7000M.DefaultXmlFileName = q["default-xml-file-name"] ?? m_sys7000M.DefaultXmlFileName;
                    m_sys7000M.TimeZone = q["timezone"] ?? m_sys7000M.TimeZone;
                    m_sys7000M.LanguageFile = q["language-file-name"] ?? m_sys7000M.LanguageFile;
                    break;
                case FireSystemTypes.S70001MC:
                    m_sys7000_1MC.DefaultXmlFileName = q["default-xml-file-name"] ?? m_sys7000_1MC.DefaultXmlFileName;
                    m_sys7000_1MC.DefaultBinFileName = q["default-bin-file-name"] ?? m_sys7000_1MC.DefaultBinFileName;
                    break;
                default:
                    break;
            }
        }

    }
}
