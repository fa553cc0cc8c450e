/*
 * Tests the System 7000-1MC's BIN conversion and its USB commands, with the panel's memory
 * simulated by a fresh temporary folder that the constructor creates and names in USB1MC_DEVICE
 * and that Dispose removes. Model is the editor's JSON form of a configuration, posted as the body
 * of SaveAs and SaveUSB. Downloads are fetched through TestServer.Download, and the resulting
 * configurations are checked as Program.History documents. Environment variables are process-wide,
 * which works because TestServer turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MideDex.UniConfig.Tests
{
    /// <summary>
    /// The System 7000-1MC: its BIN form and the panel on USB, whose memory is the folder named
    /// by USB1MC_DEVICE.
    /// </summary>
    public class System1MCTests : IDisposable
    {
        /// <summary>
        /// The model has panel Hall at address 2, loop 1 with one sounder at address 5 in zone 1,
        /// an empty loop 2, and zone 1 named Stairs.
        /// </summary>
        const string Model = "{\"system-config\":{\"@version\":\"1.0\",\"date-created\":\"Mon Dec 14 10:00:00 2026\"," +
            "\"panel\":{\"name\":\"Hall\",\"address\":\"2\"}," +
            "\"loop\":[{\"loop-number\":\"1\",\"device\":{\"address\":\"5\",\"type\":\"sounder\",\"zone\":\"1\"}},{\"loop-number\":\"2\"}]," +
            "\"zone\":{\"zone-number\":\"1\",\"name\":\"Stairs\"}}}";

        /// <summary>
        /// A new GUID per test instance, so each test has its own device folder.
        /// </summary>
        readonly string device = Path.Combine(Path.GetTempPath(), "usb1mc-" + Guid.NewGuid().ToString("N"));

        public System1MCTests()
        {
            TestServer.Use(FireSystemTypes.S70001MC);
            Directory.CreateDirectory(device);
            // The USB commands read and write this folder; the last test clears the variable to
            // show what happens with no panel.
            Environment.SetEnvironmentVariable("USB1MC_DEVICE", device);
        }

        public void Dispose()
        {
            // Cleared before the folder is deleted, so no later test finds a variable naming a
            // folder that is gone.
            Environment.SetEnvironmentVariable("USB1MC_DEVICE", null);
            Directory.Delete(device, true);
        }

        static string Client(int id) => "client.html?id=" + id;

        /// <summary>
        /// Every name element's text in document order, joined by commas; for Model that is
        /// "Hall,Stairs".
        /// </summary>
        static string Names(int id) => string.Join(",", Program.History.GetDocument(id).SelectNodes("//name").OfType<System.Xml.XmlNode>().Select(n => n.InnerText));

        [Fact]
        public void SaveAsBinOpensAgainToTheSameConfiguration()
        {
            int id = TestServer.New();
            // SaveAs stores Model under id and announces a download; the announced name is the
            // 1MC's default BIN file name.
            var (name, bin) = TestServer.Send(Client(id), "SaveAs", Model, headers: ("Saveas-format", "bin")).Download();
            Assert.Equal(Program.Settings.m_sys7000_1MC.DefaultBinFileName, name);

            var opened = TestServer.SendBytes("start.html", "OpenFile", bin, "application/octet-stream", ("Filename", "panel.bin"));
            int openedId = TestServer.IdOf(opened);
            // The document stored for id and the one rebuilt from the BIN must match as text.
            Assert.Equal(Program.History.GetDocument(id).OuterXml, Program.History.GetDocument(openedId).OuterXml);
            Assert.Equal("Hall,Stairs", Names(openedId));

            // The same model saved as XML gets the default XML file name and keeps the zone's
            // name.
            var (xmlName, xml) = TestServer.Send(Client(id), "SaveAs", Model, headers: ("Saveas-format", "xml")).Download();
            Assert.Equal(Program.Settings.m_sys7000_1MC.DefaultXmlFileName, xmlName);
            Assert.Contains("<name>Stairs</name>", Encoding.UTF8.GetString(xml));

            var file = Path.GetTempFileName();
            try
            {
                // An element without an id in the schema has no BIN form.
                File.WriteAllText(file, Properties.Resources.system7000_1MC_en_10_xsd.Replace(" id=\"loop\"", ""));
                Program.FireSystem.LoadSchema(file);
                Assert.Equal("Failed to convert XML to Binary", TestServer.Send(Client(id), "SaveAs", Model, headers: ("Saveas-format", "bin")).Text());
            }
            finally
            {
                File.Delete(file);
                Program.FireSystem.LoadSchema();
            }
        }

        [Fact]
        public void OpenFileRefusesABinWithAnUnknownIdOrCutShort()
        {
            int id = TestServer.New();
            var (_, bin) = TestServer.Send(Client(id), "SaveAs", Model, headers: ("Saveas-format", "bin")).Download();

            // Two bodies that must not convert: the first half of a valid BIN, and eight bytes
            // made of a 7 and the ASCII letters of "unknown".
            foreach (var broken in new[] { bin.Take(bin.Length / 2).ToArray(), new byte[] { 7, (byte)'u', (byte)'n', (byte)'k', (byte)'n', (byte)'o', (byte)'w', (byte)'n' } })
            {
                var response = TestServer.SendBytes("start.html", "OpenFile", broken, "application/octet-stream", ("Filename", "broken.bin"));
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal("Failed to convert the binary file to XML", response.Text());
            }
        }

        [Fact]
        public void SaveToUsbThenReadFromUsb()
        {
            int id = TestServer.New();
            // SaveUSB writes the configuration as config.bin in the device folder.
            var saved = TestServer.Send(Client(id), "SaveUSB", Model);
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            Assert.True(File.Exists(Path.Combine(device, "config.bin")));

            // Reading it back gives the same names, and the recent list gets an entry named "usb"
            // plus the new id, e.g. "usb12".
            int read = TestServer.IdOf(TestServer.Send("start.html", "OpenUSB"));
            Assert.Equal("Hall,Stairs", Names(read));
            Assert.Contains(JArray.FromObject(TestServer.Get("history.json").Script("recent")), e => (string)e["name"] == "usb" + read);

            // An addressing read gives a different document: the panel is named "Panel 1" and
            // there is no zone, while loops 1 and 2 and the device at address 5 remain.
            int addressed = TestServer.IdOf(TestServer.Send("start.html", "OpenUSB", headers: ("Read-type", "addressing")));
            var doc = Program.History.GetDocument(addressed);
            Assert.Equal("Panel 1", doc.SelectSingleNode("//panel/name").InnerText);
            Assert.Null(doc.SelectSingleNode("/system-config/zone"));
            Assert.Equal(new[] { "1", "2" }, doc.SelectNodes("//loop/loop-number").OfType<System.Xml.XmlNode>().Select(n => n.InnerText));
            Assert.Equal("5", doc.SelectSingleNode("//loop/device/address").InnerText);
        }

        [Fact]
        public void UsbLogIsShownAndSavedAsLogTxt()
        {
            var text = "12 1 15:40:41 22-10-21 Fire alarm in zone 3\n";
            // A log file placed in the device folder as the panel would hold it.
            File.WriteAllText(Path.Combine(device, "log.txt"), text);

            // OpenUSBLog always points to the fixed page log.html?file=usb, and the log it shows
            // is marked as not local.
            Assert.Equal("log.html?file=usb", TestServer.Send("start.html", "OpenUSBLog").Header("Location"));
            var logs = TestServer.Get("log.json", "log.html?file=usb").Script("logs");
            Assert.False((bool)logs["local"]);
            Assert.Equal("Fire alarm in zone 3", (string)logs["files"]["_"][0]["log"]);

            // Saving the USB log downloads it as log.txt with exactly the bytes written to the
            // folder.
            var (name, content) = TestServer.Send("log.html?file=usb", "SaveAs", headers: ("Language", "en")).Download();
            Assert.Equal("log.txt", name);
            Assert.Equal(text, Encoding.UTF8.GetString(content));
        }

        [Fact]
        public void EveryUsbCommandFailsWithoutThePanel()
        {
            // With the variable cleared there is no panel folder, so every USB command must fail
            // with its own message.
            Environment.SetEnvironmentVariable("USB1MC_DEVICE", null);
            int id = TestServer.New();

            Assert.Equal("Failed to read from USB", TestServer.Send("start.html", "OpenUSB").Text());
            Assert.Equal("Failed write to the USB device", TestServer.Send(Client(id), "SaveUSB", Model).Text());
            var log = TestServer.Get("log.json", "log.html?file=usb");
            Assert.Equal(HttpStatusCode.BadRequest, log.StatusCode);
            Assert.Equal("Failed to read the log from USB", log.Text());
            Assert.Equal("Failed to save the log", TestServer.Send("log.html?file=usb", "SaveAs", headers: ("Language", "_")).Text());
        }
    }
}
