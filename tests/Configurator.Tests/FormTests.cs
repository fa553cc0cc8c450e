/*
 * Drives the program's windows directly by finding controls by name and clicking them, then checks
 * Program's shared state and what the running web server answers. xUnit builds a new instance for
 * each test, so the constructor selects the 7000M every time, while TestServer keeps one server
 * and one fire-system object per type across all tests. Tests that change the NLS selection or the
 * loaded schema put it back at their end, so later tests still see the internal 7000M schema. The
 * port tests get a free port from the OS by opening a listener on port 0.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using MideDex.UniConfig.Forms;
using Xunit;

namespace MideDex.UniConfig.Tests
{
    /// <summary>
    /// The program's windows, shown under the X server the tests run in.
    /// </summary>
    public class FormTests
    {
        public FormTests()
        {
            // Every test here starts on the 7000M, whatever system an earlier test left in
            // Program.FireSystem.
            TestServer.Use(FireSystemTypes.S7000M);
        }

        /// <summary>
        /// Searches the whole control tree, nested panels included; Single throws unless exactly
        /// one control has the name, and the cast throws if its type differs, so a renamed or
        /// duplicated control fails the test at once.
        /// </summary>
        static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        [Fact]
        public void SwitchboardGivesTheChosenSystemOrNone()
        {
            using (var form = new SwitchboardForm())
            {
                form.Show();
                // Clicking the 1MC button must leave that system in CurrentSystem.
                Find<Button>(form, "system70001MCButton").PerformClick();
                Assert.Equal(FireSystemTypes.S70001MC, form.CurrentSystem);
            }
            // A second form, closed without any button being clicked, must report no system.
            using (var form = new SwitchboardForm())
            {
                form.Show();
                form.Close();
                Assert.Null(form.CurrentSystem);
            }
        }

        [Fact]
        public void ServerRestartsOnTheChosenPort()
        {
            // Port 0 makes the OS pick a free port; stopping the listener at once frees it so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using (var form = new ServerConfigForm())
            {
                form.Show();
                Find<NumericUpDown>(form, "portUpDown").Value = port;
                Find<Button>(form, "restartButton").PerformClick();

                // The new port must show up in three places: the server's Url, the form's URL box
                // (the same string) and the attempted-ports label.
                Assert.Equal(port, new System.Uri(Program.WebServer.Url).Port);
                Assert.Equal(Program.WebServer.Url, Find<TextBox>(form, "urlTextBox").Text);
                Assert.Contains(port.ToString(), Find<Label>(form, "attemptedPortsLabel").Text);
                // An OK answer for nls_ui.json shows the restarted server answers on its new Url.
                Assert.Equal(HttpStatusCode.OK, TestServer.Get("nls_ui.json").StatusCode);
            }
        }

        [Fact]
        public void ServerMovesOnFromABusyPort()
        {
            // This listener stays open for the whole test, so the port is busy and the server has
            // to choose another one; the finally frees it even when an assert fails.
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            int port = ((IPEndPoint)busy.LocalEndpoint).Port;
            try
            {
                using (var form = new ServerConfigForm())
                {
                    form.Show();
                    Find<NumericUpDown>(form, "portUpDown").Value = port;
                    Find<Button>(form, "restartButton").PerformClick();

                    // The busy port and the port finally used must both be recorded in
                    // AttemptedPorts.
                    Assert.NotEqual(port, Program.WebServer.Port);
                    Assert.Contains(port, Program.WebServer.AttemptedPorts);
                    Assert.Contains(Program.WebServer.Port, Program.WebServer.AttemptedPorts);
                    Assert.Equal(HttpStatusCode.OK, TestServer.Get("nls_ui.json").StatusCode);
                }
            }
            finally
            {
                busy.Stop();
            }
        }

        [Fact]
        public void AppliedNlsLanguagesAreServed()
        {
            // nls.json depends on the configuration named by the Referer, so a new configuration's
            // client page is used as referer.
            var referer = "client.html?id=" + TestServer.New();
            // Taken before the form opens so its selection can be reset once the test is done.
            var nls = Program.FireSystem.SchemaContext.Nls;
            using (var form = new FireSystemMForm())
            {
                form.Show();
                // The language radio buttons sit inside the view's FlowLayoutPanels; Single
                // requires exactly one of them labelled bg.
                var bulgarian = Find<NlsView>(form, "nlsView").Controls.OfType<FlowLayoutPanel>()
                    .SelectMany(p => p.Controls.OfType<RadioButton>()).Single(r => r.Text == "bg");
                Assert.True(bulgarian.Checked);
                Assert.NotNull(TestServer.Get("nls.json", referer).Script("NLS")["system-panel"]["bg"]);

                // Unchecking bg and applying must drop bg from the served text while English stays
                // as "Panel".
                bulgarian.Checked = false;
                Find<Button>(form, "applyNlsButton").PerformClick();

                var served = TestServer.Get("nls.json", referer).Script("NLS")["system-panel"];
                Assert.Null(served["bg"]);
                Assert.Equal("Panel", (string)served["en"]);
            }
            // Puts the 7000M's internal NLS selection back for later tests.
            nls.SetInternal(FireSystemTypes.S7000M);
        }

        [Fact]
        public void ALoadedSchemaIsServedUntilAnotherLoadsAndGivesItsNames()
        {
            var referer = "client.html?id=" + TestServer.New();
            var schema = Properties.Resources.system7000M_en_11_xsd;
            // One temporary file, rewritten with a different schema text at each step below.
            var file = Path.GetTempFileName();
            try
            {
                using (var form = new FireSystemMForm())
                {
                    form.Show();
                    var nlsView = Find<NlsView>(form, "nlsView");
                    // A schema without a language is listed with none.
                    File.WriteAllText(file, schema.Replace(" xml:lang=\"en\"", ""));
                    Program.FireSystem.LoadSchema(file);
                    // After the second context-menu item is clicked, the view must show a Current
                    // Schema label for the schema loaded from the file.
                    nlsView.ContextMenuStrip.Items[1].PerformClick();
                    Assert.Contains(nlsView.Controls.OfType<Label>(), l => l.Text == "Current Schema");

                    // Its English is the element names; an element without an id has none.
                    File.WriteAllText(file, schema.Replace(" id=\"panel-description\"", ""));
                    Program.FireSystem.LoadSchema(file);
                    // The view is given the new schema's NLS sources before it is refreshed; the
                    // en button whose Tag is 1 is then chosen, not any other en button.
                    nlsView.Sources = Program.FireSystem.SchemaContext.Nls.Sources;
                    nlsView.ContextMenuStrip.Items[1].PerformClick();
                    nlsView.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<RadioButton>())
                        .Single(r => r.Text == "en" && (int)r.Tag == 1).Checked = true;
                    Find<Button>(form, "applyNlsButton").PerformClick();
                    // With that source applied, the English served for system-panel is the element
                    // name itself.
                    Assert.Equal("system-panel", (string)TestServer.Get("nls.json", referer).Script("NLS")["system-panel"]["en"]);

                    // A file that is not a schema must leave the previously loaded schema and its
                    // served names unchanged.
                    File.WriteAllText(file, "not a schema");
                    Program.FireSystem.LoadSchema(file);
                    Assert.Equal("system-panel", (string)TestServer.Get("nls.json", referer).Script("NLS")["system-panel"]["en"]);
                }
            }
            finally
            {
                File.Delete(file);
                // LoadSchema is called without a file so later tests don't run on the schema
                // loaded here.
                Program.FireSystem.LoadSchema();
            }
        }
    }
}
