/*
 * Exercises the start page's commands (New, OpenFile, DeleteFile, OpenLog), the JSON scripts the
 * editor pages load and the settings form, all on the 7000M. Each result is checked both in the
 * HTTP answer and directly in Program.History or Program.Settings. Recent() parses the
 * history.json script so entries can be found by id. Program.Settings is shared by every test, so
 * the settings test saves it as JSON first and writes it back in a finally.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MideDex.UniConfig.Tests
{
    /// <summary>
    /// The start page, the scripts the pages load, the log viewer and the settings page, on the
    /// System 7000M.
    /// </summary>
    public class StartPageTests
    {
        /// <summary>
        /// A minimal configuration at schema version 1.0 with panel number 3 named Old; replacing
        /// "1.0" with "2.0" turns it into an unknown version.
        /// </summary>
        const string Version10 = "<system-config version=\"1.0\"><date-created>d</date-created><system-panel><panel-number>3</panel-number><name>Old</name></system-panel></system-config>";

        public StartPageTests()
        {
            TestServer.Use(FireSystemTypes.S7000M);
        }

        /// <summary>
        /// history.json answers "const recent = [...]"; each entry holds id, name and version.
        /// </summary>
        static JArray Recent() => (JArray)TestServer.Get("history.json").Script("recent");

        [Fact]
        public void NewGivesTheBlankTemplateWithTodaysDate()
        {
            int id = TestServer.New();

            var date = Program.History.GetDocument(id).SelectSingleNode("/system-config/date-created").InnerText;
            // Invariant culture gives English day and month names, so a configuration made on
            // Monday 14 December must have a date starting "Mon Dec 14".
            Assert.StartsWith(DateTime.Now.ToString("ddd MMM dd", CultureInfo.InvariantCulture), date);
            var entry = Recent().Single(e => (int)e["id"] == id);
            Assert.Equal("newFile.xml", (string)entry["name"]);
            // A new configuration is named newFile.xml and uses template version 1.1.
            Assert.Equal("1.1", (string)entry["version"]);
        }

        [Fact]
        public void OpenFileKeepsAnXmlOfAKnownVersionAndDeleteRemovesIt()
        {
            // The Filename header is sent URL-escaped; the history must keep it unescaped as "old
            // panel.xml".
            var response = TestServer.Send("start.html", "OpenFile", Version10, "text/xml", ("Filename", Uri.EscapeDataString("old panel.xml")));
            int id = TestServer.IdOf(response);
            var entry = Recent().Single(e => (int)e["id"] == id);
            Assert.Equal("old panel.xml", (string)entry["name"]);
            Assert.Equal("1.0", (string)entry["version"]);

            // DeleteFile takes the id in a File-id header; afterwards the id must be gone from
            // both the recent list and History.
            TestServer.Send("start.html", "DeleteFile", headers: ("File-id", id.ToString()));
            Assert.DoesNotContain(Recent(), e => (int)e["id"] == id);
            Assert.Null(Program.History.GetDocument(id));
        }

        [Fact]
        public void OpenFileRefusesUnknownVersionsAndTypes()
        {
            // The same XML at version 2.0 is refused with 400 and a message quoting the file name.
            var unknown = TestServer.Send("start.html", "OpenFile", Version10.Replace("1.0", "2.0"), "text/xml", ("Filename", "new.xml"));
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Equal("Unsupported schema version in XML file: \"new.xml\"", unknown.Text());

            // An unclosed element can't be read at all.
            var broken = TestServer.Send("start.html", "OpenFile", "<system-config>", "text/xml", ("Filename", "broken.xml"));
            Assert.Equal("Cannot read XML file: \"broken.xml\"", broken.Text());

            // A text/plain body is refused by its type, whatever it holds.
            var text = TestServer.Send("start.html", "OpenFile", "text", "text/plain", ("Filename", "a.txt"));
            Assert.Equal("Unknown file type being opened", text.Text());
        }

        [Fact]
        public void EveryInternalSchemaAnswersItsScriptsAsJson()
        {
            int id11 = TestServer.New();
            // One 1.0 configuration next to the 1.1 one from New, so the scripts are checked for
            // both internal schemas.
            int id10 = TestServer.IdOf(TestServer.Send("start.html", "OpenFile", Version10, "text/xml", ("Filename", "v10.xml")));
            foreach (var id in new[] { id10, id11 })
            {
                var referer = "client.html?id=" + id;
                var schema = (JArray)TestServer.Get("schema.json", referer).Script("schema");
                Assert.Contains(schema, e => (string)e["name"] == "system-panel");
                Assert.NotEmpty((JArray)TestServer.Get("references.json", referer).Script("references"));
                Assert.Equal("Panel", (string)TestServer.Get("nls.json", referer).Script("NLS")["system-panel"]["en"]);
                Assert.NotNull(TestServer.Get("model.json", referer).Script("model")["system-config"]);
            }
            // Without a Referer naming a configuration, each of these four scripts answers an
            // empty body.
            foreach (var script in new[] { "schema.json", "references.json", "nls.json", "model.json" })
            {
                Assert.Equal("", TestServer.Get(script).Text());
            }
            // nls_ui.json and settings.json don't depend on a configuration, so they need no
            // Referer.
            Assert.NotEmpty(TestServer.Get("nls_ui.json").Script("NLSUI"));
            Assert.Equal(Program.Settings.PreferredLanguage, (string)TestServer.Get("settings.json").Script("settings")["PreferredLanguage"]);
        }

        [Fact]
        public void OpenLogShowsEveryLogLineAndRefusesAFileWithoutOne()
        {
            // The first line is a header, not a log line; each of the two lines after it holds a
            // code, a panel, a time, a day-month-year date and the message.
            var log = "Code Panel Time Date Message\n12 1 15:40:41 22-10-21 Fire alarm in zone 3\n7 2 08:05:00 01-02-22 Fault\n";
            var response = TestServer.Send("start.html", "OpenLog", log);
            var location = response.Header("Location");
            Assert.StartsWith("log.html?file=", location);

            // The Location from OpenLog serves as the Referer that tells log.json which file to
            // read.
            var logs = TestServer.Get("log.json", location).Script("logs");
            Assert.True((bool)logs["local"]);
            var entries = (JArray)logs["files"]["_"];
            Assert.Equal(new[] { "Fire alarm in zone 3", "Fault" }, entries.Select(e => (string)e["log"]));
            // "15:40:41 22-10-21" is read as 22 October 2021, 15:40:41 UTC, and must be sent as
            // ToJSTime gives that instant.
            Assert.Equal(new DateTime(2021, 10, 22, 15, 40, 41, DateTimeKind.Utc).ToJSTime(), (long)entries[0]["time"]);
            // The codes list follows the order of the log lines: 12, then 7.
            Assert.Equal(new[] { 12, 7 }, logs["codes"].Select(c => (int)c));

            // Neither a text with no log line nor a line whose date is all zeros yields any entry,
            // so both are refused.
            foreach (var unreadable in new[] { "no log lines here\n", "7 2 08:05:00 00-00-00 Clock not set\n" })
            {
                var none = TestServer.Send("start.html", "OpenLog", unreadable);
                Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
                Assert.Equal("Failed to read the log file", none.Text());
            }
            // log.json without a Referer has no file to name.
            Assert.Equal("Missing log id", TestServer.Get("log.json").Text());
        }

        [Fact]
        public void SettingsFormIsStoredAndReturnsWhereItCameFrom()
        {
            var saved = Program.Settings.ToJson();
            try
            {
                // The settings form arrives as a GET with its fields in the query, and the answer
                // redirects to the page named by return-to.
                var response = TestServer.Get("settings.html?autosave-interval=7&navpane-show=on&preferred-language=bg" +
                    "&default-xml-file-name=a.xml&timezone=UTC&language-file-name=l.bin&return-to=start.html");
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.Equal(Program.WebServer.Url + "start.html", response.Headers.Location.AbsoluteUri);
                var settings = TestServer.Get("settings.json").Script("settings");
                Assert.Equal(7, (int)settings["m_AutoSaveInterval"]);
                Assert.True((bool)settings["m_ShowNavPane"]);
                // m_SyncGraphNavPane must be false after this form, which has no field for it.
                Assert.False((bool)settings["m_SyncGraphNavPane"]);
                Assert.Equal("bg", (string)settings["PreferredLanguage"]);
                Assert.Equal("UTC", (string)settings["m_sys7000M"]["TimeZone"]);

                // The values a form leaves out keep their settings.
                TestServer.Get("settings.html?return-to=start.html");
                settings = TestServer.Get("settings.json").Script("settings");
                Assert.Equal(7, (int)settings["m_AutoSaveInterval"]);
                Assert.Equal("bg", (string)settings["PreferredLanguage"]);
                Assert.Equal("a.xml", (string)settings["m_sys7000M"]["DefaultXmlFileName"]);

                // A return-to pointing off the server gets a 200 answer instead of a redirect.
                var elsewhere = TestServer.Get("settings.html?autosave-interval=7&return-to=" + Uri.EscapeDataString("http://example.invalid/"));
                Assert.Equal(HttpStatusCode.OK, elsewhere.StatusCode);
            }
            finally
            {
                // Writes the saved values back into the same Settings object, so later tests see
                // the settings as they were.
                Newtonsoft.Json.JsonConvert.PopulateObject(saved, Program.Settings);
            }
        }
    }
}
