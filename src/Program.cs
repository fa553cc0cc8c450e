/*
 * Starts the application. It reads the command-line switches, opens a console when asked, starts
 * the web server, and lets the user pick a fire system on the switchboard form. It then runs
 * either that system's own form or a minimized server form, while the browser is pointed at the
 * server. Settings, History and WebServer are shared statics, and FireSystem stays null until a
 * system is chosen. When the main form closes, or after an exception, history and settings are
 * saved and the server is stopped.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;

using MideDex.UniConfig.Forms;

namespace MideDex.UniConfig
{
    static class Program
    {

        [DllImport("kernel32.dll")]
        public static extern int AllocConsole();

        [DllImport("kernel32.dll")]
        public static extern bool AttachConsole(int pid);

        [DllImport("kernel32.dll")]
        public static extern int FreeConsole();

        static readonly string appDataPath = Application.UserAppDataPath;

        /// <summary>
        /// Set only in Main after the switchboard closes. Code that reads it, such as
        /// Settings.FromFormData, needs a system to have been chosen first.
        /// </summary>
        public static FireSystem FireSystem { get; private set; } = null;

        public static Settings Settings { get; } = new Settings(true);
        public static History History { get; } = new History(true);
        public static HttpWebServer WebServer { get; } = new HttpWebServer();

        static readonly Random Randomizer = new Random();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var commandLineArgs = Environment.GetCommandLineArgs();
            var createConsole = commandLineArgs.Contains("-c");
            var isDevMode = commandLineArgs.Contains("-d");
            // Settings has already loaded its file by this point, so the -d switch always
            // overrides any saved DeveloperMode.
            Settings.DeveloperMode = isDevMode;

            // show console for debugging
            var consoleAllocated = 0;
            // With -c, the program first tries to attach to the parent process's console (-1).
            // Only if that fails is a new console allocated, and only that case is freed at the
            // end, because consoleAllocated stays 0 otherwise.
            if (createConsole && !AttachConsole(-1))
            {
                consoleAllocated = AllocConsole();
            }

            try
            {

                // start the server
                if (!StartServer(10)) { return; }

                // ask for the system to support
                var switchForm = new SwitchboardForm();
                // Blocks until the switchboard closes. Its CurrentSystem then picks the system,
                // and any other value ends the program.
                Application.Run(switchForm);
                var chosen = switchForm.CurrentSystem;
                switch (chosen)
                {
                    case FireSystemTypes.S7000M:
                        FireSystem = new FireSystemM();
                        break;
                    case FireSystemTypes.S70001MC:
                        FireSystem = new FireSystem1MC();
                        break;
                    default:
                        // Stopped here, so that the finalizer finds no listener to stop after the console is closed.
                        WebServer.Stop();
                        return;
                }

                // update history references
                History.UpdateVersions();

                Console.WriteLine("Starting the " + FireSystem.DisplayName + " interface");

                // start the system form
                Form mainForm = null;
                // Developer mode opens the system's own form; otherwise a minimized server form
                // runs and the work happens in the browser. The returns in this block and above
                // leave Main before the saves at the end.
                if (isDevMode)
                {
                    switch (FireSystem.Id)
                    {
                        case FireSystemTypes.S7000M:
                            mainForm = new FireSystemMForm();
                            break;
                        case FireSystemTypes.S70001MC:
                            mainForm = new FireSystem1MCForm();
                            break;
                        default:
                            return;
                    }
                }
                else
                {
                    mainForm = new ServerConfigForm() { MinimizeBox = true, WindowState = FormWindowState.Minimized };
                }
                
                WebServer.LaunchBrowser();
                Application.Run(mainForm);
            }
            catch (Exception err)
            {
                // Failures are only printed, so the saves below still run.
                Console.WriteLine(err.Message);
            }

            // save all settings prompts on exit

            // history
            History.Save();
            Settings.Save();
            WebServer.Stop();

            if (consoleAllocated != 0)
            {
                FreeConsole();
            }
        }

        public static string MapPath(string file) {
            // Null or empty names map to an empty string rather than to the folder itself.
            return string.IsNullOrEmpty(file) ? string.Empty : Path.Combine(appDataPath, file);
        }

        /// <summary>
        /// With an extension, the result is a fresh temp name with that extension, so tmp1A2.tmp
        /// becomes tmp1A2.json. Without one, an empty temp file is created and its path is
        /// returned.
        /// </summary>
        public static string TempFile(string ext = null)
        {
            if (ext != null)
            {
                // The empty file that reserved the name is not the one returned, so it is removed.
                var reserved = Path.GetTempFileName();
                File.Delete(reserved);
                return Path.ChangeExtension(reserved, ext);
            }
            else
            {
                return Path.GetTempFileName();
            }
        }

        internal static void NativeCallDebug(string function, params object[] @params)
        {
            Console.WriteLine("Calling " + function + "(");
            foreach (var param in @params)
            {
                Console.WriteLine(string.Format("     \"{0}\"", param));
            }
            Console.WriteLine(")");
        }

        internal static bool StartServer(int attempts = 10)
        {
            if (WebServer.AttemptStart(attempts))
            {
                return true;
            }
            else
            {
                MessageBox.Show(string.Format("Cannot find a free port to start the server in {0} attempts", attempts));
                return false;
            }
        }

        /// <summary>
        /// max is exclusive, as in Random.Next, so the default never returns int.MaxValue; a min
        /// above max throws.
        /// </summary>
        internal static int GenRandomInt(int min = 0, int max = int.MaxValue)
        {
            return Randomizer.Next(min, max);
        }

        /// <summary>
        /// Only configures the dialog; showing it and disposing it are left to the caller.
        /// </summary>
        internal static OpenFileDialog OpenFile(string title, string defExt, string filter, string fileName = null)
        {
            var dialog = new OpenFileDialog
            {
                AddExtension = true,
                CheckFileExists = true,
                DefaultExt = defExt,
                Filter = filter,
                FilterIndex = 0,
                Multiselect = false,
                FileName = fileName,
                Title = title
            };

            return dialog;
        }

    }
}
