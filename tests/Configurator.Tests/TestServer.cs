/*
 * Starts the program's own web server once for the whole run and sends it requests the way its
 * pages do: a POST carries its command in a Command-name header, and a GET may carry a Referer
 * naming a page such as client.html?id=5. Use swaps Program.FireSystem through reflection and
 * keeps one FireSystem per type, so state lasts from test to test. The extension methods read
 * answers: the body, one header, a "const name = ...;" script as JSON, a file announced by
 * Content-Download, and the id in a client.html Location. All tests share this server and
 * Program's static state, hence parallel test runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MideDex.UniConfig.Tests
{
    /// <summary>
    /// The program's own server, started once for all tests, with the program's data folder in a
    /// temporary folder. Use() chooses the fire system as the switchboard does.
    /// </summary>
    static class TestServer
    {
        /// <summary>
        /// One FireSystem per type, made on first use and reused, so switching back returns the
        /// same object with whatever state it holds.
        /// </summary>
        static readonly Dictionary<FireSystemTypes, FireSystem> Systems = new Dictionary<FireSystemTypes, FireSystem>();
        /// <summary>
        /// One client for every request; automatic redirects are off so tests can read 302 answers
        /// and their Location themselves.
        /// </summary>
        static readonly HttpClient Client;

        static TestServer()
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), "configurator-tests-" + Guid.NewGuid().ToString("N"));
            // Runs in the static constructor, which the runtime runs before any member of
            // TestServer is used.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dataFolder);
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        }

        public static void Use(FireSystemTypes system)
        {
            if (!Systems.TryGetValue(system, out var fireSystem))
            {
                // Any type other than S7000M gets the 1MC class.
                fireSystem = system == FireSystemTypes.S7000M ? new FireSystemM() : new FireSystem1MC();
                Systems.Add(system, fireSystem);
            }
            typeof(Program).GetProperty(nameof(Program.FireSystem)).SetValue(null, fireSystem);
            // The server starts only while its Url is empty, i.e. on the first Use, on a random
            // port from 20000 up to 59999.
            if (string.IsNullOrEmpty(Program.WebServer.Url))
            {
                Program.WebServer.Port = new Random().Next(20000, 60000);
                Assert.True(Program.StartServer());
            }
        }

        public static HttpResponseMessage Send(string page, string command, string body = "", string contentType = "text/plain", params (string name, string value)[] headers)
        {
            // The text body is sent as UTF-8 bytes.
            return SendBytes(page, command, Encoding.UTF8.GetBytes(body), contentType, headers);
        }

        public static HttpResponseMessage SendBytes(string page, string command, byte[] body, string contentType, params (string name, string value)[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Program.WebServer.Url + page) { Content = new ByteArrayContent(body) };
            // Added without validation so the Content-Type string goes out as given.
            request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            request.Headers.Add("Command-name", command);
            foreach (var (name, value) in headers)
            {
                request.Headers.Add(name, value);
            }
            // Blocks until the answer arrives, so each test runs its requests strictly in order.
            return Client.SendAsync(request).Result;
        }

        public static HttpResponseMessage Get(string url, string referer = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Program.WebServer.Url + url);
            if (referer != null)
            {
                // The Referer is an absolute URL under the server, built from the page given.
                request.Headers.Referrer = new Uri(Program.WebServer.Url + referer);
            }
            return Client.SendAsync(request).Result;
        }

        public static string Text(this HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// The header's first value, or null when the answer lacks it.
        /// </summary>
        public static string Header(this HttpResponseMessage response, string name) =>
            response.Headers.TryGetValues(name, out var values) ? values.First() : null;

        /// <summary>
        /// The value of a script answer such as "const model = {...};".
        /// </summary>
        public static JToken Script(this HttpResponseMessage response, string variable)
        {
            var text = response.Text();
            var prefix = "const " + variable + " = ";
            Assert.StartsWith(prefix, text);
            Assert.EndsWith(";", text);
            // For "const model = {\"a\":1};" the prefix is 14 characters long, and cutting it and
            // the final semicolon leaves {"a":1} to parse.
            return JToken.Parse(text.Substring(prefix.Length, text.Length - prefix.Length - 1));
        }

        /// <summary>
        /// Follows a Content-Download announcement as the pages do; gives the file's name and bytes.
        /// </summary>
        public static (string name, byte[] content) Download(this HttpResponseMessage response)
        {
            var announced = response.Header("Content-Download");
            Assert.NotNull(announced);
            // The announcement is split at the first '>' only: "42>config.bin" gives download id
            // 42 and name config.bin, and one with no '>' gives a null name.
            var parts = announced.Split(new[] { '>' }, 2);
            var download = Get("download?id=" + parts[0]);
            Assert.Equal(HttpStatusCode.OK, download.StatusCode);
            return (parts.Length > 1 ? parts[1] : null, download.Content.ReadAsByteArrayAsync().Result);
        }

        /// <summary>
        /// The history id of a new configuration made from the start page.
        /// </summary>
        public static int New()
        {
            var response = Send("start.html", "New");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return IdOf(response);
        }

        public static int IdOf(HttpResponseMessage response)
        {
            // A Location that parses as a URI is taken as its original text; otherwise the raw
            // header is used.
            var location = response.Headers.Location?.OriginalString ?? response.Header("Location");
            Assert.StartsWith("client.html?id=", location);
            // "client.html?id=17" gives 17; a Location without that prefix fails the StartsWith
            // assert.
            return int.Parse(location.Substring("client.html?id=".Length));
        }
    }
}
