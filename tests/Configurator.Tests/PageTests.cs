/*
 * Renders pages from the program's server in a headless Chromium and checks the dumped DOM for
 * markup the page scripts must build from the server's answers. Each Render starts a fresh browser
 * with its own throwaway profile folder, reads the whole serialized DOM from standard output and
 * deletes the profile once the process has exited. A "chromium" executable must be on the PATH.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MideDex.UniConfig.Tests
{
    /// <summary>
    /// The pages as headless Chromium renders them from the scripts the server gives.
    /// </summary>
    public class PageTests
    {
        public PageTests()
        {
            TestServer.Use(FireSystemTypes.S7000M);
        }

        static string Render(string page)
        {
            // A random profile folder per call, so no two renders share cookies or cache.
            var profile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // --virtual-time-budget=3000 lets page scripts run for three seconds of virtual time
            // before --dump-dom prints the DOM to standard output.
            var chromium = Process.Start(new ProcessStartInfo("chromium",
                "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
                $"--disable-component-update --disable-sync --user-data-dir={profile} --virtual-time-budget=3000 --dump-dom {Program.WebServer.Url}{page}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Standard error is read asynchronously into a no-op handler so its pipe is drained; a
            // full stderr pipe could block Chromium while this thread waits on stdout.
            chromium.ErrorDataReceived += (o, e) => { };
            chromium.BeginErrorReadLine();
            // Reading all of stdout before WaitForExit keeps the child from blocking on a full
            // stdout pipe while the test waits for it to exit.
            var dom = chromium.StandardOutput.ReadToEnd();
            chromium.WaitForExit();
            Directory.Delete(profile, true);
            return dom;
        }

        [Fact]
        public void EachPageShowsWhatItsScriptsGive()
        {
            int id = TestServer.New();
            Assert.Contains($"href=\"client.html?id={id}\"", Render("start.html"));

            var editor = Render("client.html?id=" + id);
            // The editor must list the system-panel path in its tree and its field names in the
            // table.
            Assert.Contains(">/system-config/system-panel</option>", editor);
            Assert.Contains("<td>Panel number</td>", editor);

            var settings = Render("settings.html");
            // The 7000M settings page shows a timezone field but no validation-provider field.
            Assert.Contains("name=\"timezone\"", settings);
            Assert.DoesNotContain("name=\"validation-provider\"", settings);

            // OpenLog answers with a Location to log.html; rendering that page must show the
            // message column of the posted line.
            var log = TestServer.Send("start.html", "OpenLog", "12 1 15:40:41 22-10-21 Fire alarm in zone 3\n").Header("Location");
            Assert.Contains("<td>Fire alarm in zone 3</td>", Render(log));
        }
    }
}
