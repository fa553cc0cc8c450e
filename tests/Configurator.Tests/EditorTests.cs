/*
 * Drives the 7000M editor through the test server. Each test creates a new history entry, posts a
 * JSON model with a command, and checks the status, headers, body, download or the document stored
 * in History. Model builds a system-config with one panel whose name and number vary. The settings
 * changed by the developer mode test are restored in a finally block, so later tests see the
 * defaults.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Xunit;

namespace MideDex.UniConfig.Tests
{
    /// <summary>
    /// The editor's commands on a System 7000M configuration (client.html).
    /// </summary>
    public class EditorTests
    {
        const string Panel = "{\"panel-number\":\"1\",\"name\":\"@NAME@\"}";
        /// <summary>
        /// The name goes in first, then every quoted "1" in the panel becomes the number; only the
        /// panel number is quoted "1" unless the name is itself "1". For example, Model("Bad",
        /// "99") gives panel-number 99 and name Bad.
        /// </summary>
        static string Model(string name, string number = "1") =>
            "{\"system-config\":{\"@version\":\"1.1\",\"date-created\":\"Mon Dec 14 10:00:00 2026\",\"system-panel\":" +
            Panel.Replace("@NAME@", name).Replace("\"1\"", "\"" + number + "\"") + "}}";

        public EditorTests()
        {
            // xUnit builds a new instance for each test, so every test selects the 7000M before it
            // runs.
            TestServer.Use(FireSystemTypes.S7000M);
        }

        static string SavedName(int id) => Program.History.GetDocument(id).SelectSingleNode("//system-panel/name").InnerText;

        [Fact]
        public void SaveUpdatesHistoryWithoutADownload()
        {
            int id = TestServer.New();
            var response = TestServer.Send("client.html?id=" + id, "Save", Model("Saved"));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Save answers with neither a download nor a validity header.
            Assert.Null(response.Header("Content-Download"));
            Assert.Null(response.Header("Valid"));
            var saved = Program.History.GetDocument(id);
            Assert.Equal("Saved", saved.SelectSingleNode("//system-panel/name").InnerText);
            // Saving stamps the root with an md5-hash attribute of 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", saved.DocumentElement.GetAttribute("md5-hash"));
        }

        [Fact]
        public void SaveAsDownloadsTheFileAndUpdatesHistoryWhileExportOnlyDownloads()
        {
            int id = TestServer.New();
            var (name, content) = TestServer.Send("client.html?id=" + id, "SaveAs", Model("Saved as")).Download();
            Assert.Equal(Program.Settings.m_sys7000M.DefaultXmlFileName, name);
            Assert.Contains("<name>Saved as</name>", Encoding.UTF8.GetString(content));
            Assert.Equal("Saved as", SavedName(id));

            // Export sends only the panel together with a Partial-xpath. The download's root is
            // that element, and the history keeps the name from SaveAs.
            var export = TestServer.Send("client.html?id=" + id, "Export", "{\"system-panel\":" + Panel.Replace("@NAME@", "Exported") + "}",
                headers: ("Partial-xpath", "/system-config/system-panel"));
            var exported = new XmlDocument();
            exported.LoadXml(Encoding.UTF8.GetString(export.Download().content));
            Assert.Equal("system-panel", exported.DocumentElement.Name);
            Assert.Equal("Saved as", SavedName(id));
        }

        [Fact]
        public void ExportPutsChildrenInTheSchemaOrder()
        {
            int id = TestServer.New();
            // The children are sent as name and then panel-number, and the export reorders them to
            // panel-number first.
            var export = TestServer.Send("client.html?id=" + id, "Export", "{\"system-panel\":{\"name\":\"P\",\"panel-number\":\"2\"}}",
                headers: ("Partial-xpath", "/system-config/system-panel"));
            var exported = new XmlDocument();
            exported.LoadXml(Encoding.UTF8.GetString(export.Download().content));

            Assert.Equal(new[] { "panel-number", "name" }, exported.DocumentElement.ChildNodes.OfType<XmlElement>().Select(e => e.Name));
        }

        [Fact]
        public void ValidateAnswersValidOrTheErrorsInPairs()
        {
            int id = TestServer.New();
            var good = TestServer.Send("client.html?id=" + id, "Validate", Model("Good"));
            Assert.Equal("yes", good.Header("Valid"));
            Assert.Equal(string.Empty, good.Text());

            // Panel number 99 is the invalid input. The body alternates path and message lines, so
            // their count is even; the first path ends at panel-number and the next line holds the
            // value.
            var bad = TestServer.Send("client.html?id=" + id, "Validate", Model("Bad", "99"));
            Assert.Equal("no", bad.Header("Valid"));
            var lines = bad.Text().Split('\n');
            Assert.Equal(0, lines.Length % 2);
            Assert.EndsWith("system-panel/panel-number", lines[0]);
            Assert.Contains("99", lines[1]);
            Assert.Null(bad.Header("Content-Download"));
        }

        [Fact]
        public void ValidateAgainstTheSchemaAloneInDeveloperMode()
        {
            int id = TestServer.New();
            Program.Settings.DeveloperMode = true;
            Program.Settings.ValidationProvider = ValidationProviders.Xsd;
            try
            {
                var bad = TestServer.Send("client.html?id=" + id, "Validate", Model("Bad", "99"));
                Assert.Equal("no", bad.Header("Valid"));
                Assert.StartsWith("system-config/system-panel[1]/panel-number[1]\n", bad.Text());
            }
            finally
            {
                Program.Settings.DeveloperMode = false;
                Program.Settings.ValidationProvider = ValidationProviders.System;
            }
        }

        [Fact]
        public void EditorStateIsSavedAsDataUIAndGivenBackAsUI()
        {
            int id = TestServer.New();
            // The @ui-open key is inserted as the panel's first member.
            var model = Model("State").Replace("{\"panel-number\"", "{\"@ui-open\":\"true\",\"panel-number\"");
            TestServer.Send("client.html?id=" + id, "Save", model);

            var saved = Program.History.GetDocument(id);
            // The UI state is stored as a data-ui-open attribute and comes back as @ui-open, both
            // in model.json and in Import's JSON.
            Assert.Equal("true", ((XmlElement)saved.SelectSingleNode("//system-panel")).GetAttribute("data-ui-open"));
            var loaded = TestServer.Get("model.json", "client.html?id=" + id).Script("model");
            Assert.Equal("true", (string)loaded["system-config"]["system-panel"]["@ui-open"]);

            var imported = TestServer.Send("client.html?id=" + id, "Import", saved.OuterXml);
            Assert.Equal("application/json", imported.Content.Headers.ContentType.MediaType);
            var json = Newtonsoft.Json.Linq.JToken.Parse(imported.Text());
            Assert.Equal("true", (string)json["system-config"]["system-panel"]["@ui-open"]);
            // Import leaves the md5-hash out of the model it returns.
            Assert.Null(json["system-config"]["@md5-hash"]);
        }

        [Fact]
        public void ImportRefusesTextWithoutXml()
        {
            // Text with no markup at all is refused with 400 and a fixed message.
            var response = TestServer.Send("client.html?id=" + TestServer.New(), "Import", "no markup here");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Cannot process the request. No valid XML", response.Text());
        }

        [Fact]
        public void GenerateZipsAScriptPerPanelFromTheTemplate()
        {
            int id = TestServer.New();
            // LoadConfiguration puts the panel number, the time zone and the configuration XML
            // into the script. StartAddressing leaves the configuration out but still replaces the
            // @CONFIG@ placeholder.
            var load = TestServer.Send("client.html?id=" + id, "Generate", Model("Generated"), headers: ("Generation-type", "LoadConfiguration"));
            var script = ReadScript(load.Download().content);
            Assert.Contains("PANEL='1'", script);
            Assert.Contains("TIMEZONE='" + Program.Settings.m_sys7000M.TimeZone + "'", script);
            Assert.Contains("<name>Generated</name>", script);

            var addressing = TestServer.Send("client.html?id=" + id, "Generate", Model("Generated"), headers: ("Generation-type", "StartAddressing"));
            script = ReadScript(addressing.Download().content);
            Assert.DoesNotContain("@CONFIG@", script);
            Assert.DoesNotContain("<name>Generated</name>", script);
        }

        static string ReadScript(byte[] zip)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            {
                // Backslashes become slashes, so an entry stored with Windows separators still
                // matches; Single throws unless exactly one entry matches.
                var entry = archive.Entries.Single(e => e.FullName.Replace('\\', '/') == "Panel_1/7000M.sh");
                using (var reader = new StreamReader(entry.Open()))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        [Fact]
        public void CheckRuleAnswersTheRuleChecker()
        {
            int id = TestServer.New();
            // The third array item is the rule text: balanced brackets give True, and an unclosed
            // bracket gives False.
            Assert.Equal("True", TestServer.Send("client.html?id=" + id, "ValidateRule", "[\"o\",\"a\",\"(zone 1) & [zone 2]\",\"s\"]").Text());
            Assert.Equal("False", TestServer.Send("client.html?id=" + id, "ValidateRule", "[\"o\",\"a\",\"(zone 1\",\"s\"]").Text());

            // Three items instead of four are refused with 400 and the text invalid arguments.
            var wrong = TestServer.Send("client.html?id=" + id, "ValidateRule", "[\"o\",\"a\",\"r\"]");
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            Assert.Equal("invalid arguments", wrong.Text());
        }
    }
}
