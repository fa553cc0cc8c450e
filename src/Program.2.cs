using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace MideDex.UniConfig
{
    internal static class StartController
    {
        public static void ProcessRequest(System.Net.HttpListenerContext ctx)
        {
            // A missing or unknown command header falls through to serving a static resource.
            if (!Enum.TryParse(ctx.Request.Headers["Command-name"], out Commands cmd))
            {
                cmd = Commands.None;
            }
            switch (cmd)
            {
                case Commands.New:
                    {
                        string newpath;
                        int nf = Program.History.NewId(out newpath);
                        File.WriteAllText(newpath, Program.FireSystem.BlankTemplate());
                        Program.History.Add(nf, "newFile.xml", Program.FireSystem.Id, Program.FireSystem.SchemaContext.SchemaVersion);
                        ctx.Response.RedirectLocation = string.Format("client.html?id={0}", nf);
                    }
                    break;
                case Commands.DeleteFile:
                    {
                        int fileId = Convert.ToInt32(ctx.Request.Headers["File-id"]);
                        Program.History.Delete(fileId);
                    }
                    break;
                case Commands.OpenUSB:
                    {
                        string tempBin = Program.TempFile("bin");
                        // Reading from USB works only for FireSystem1MC; any other system type
                        // gives a null here, which counts as a failed read.
                        if ((Program.FireSystem as FireSystem1MC)?.DownloadBIN(tempBin) ?? false)
                        {
                            string tempXml;
                            int nf = Program.History.NewId(out tempXml);
                            if ((Program.FireSystem as FireSystem1MC).BinToXml(tempBin, tempXml, ctx.Request.Headers["Read-type"] == "addressing"))
                            {
                                var sc = Program.FireSystem.FindSchemaContext(tempXml);
                                if (sc == null)
                                {
                                    HttpWebServer.ResponseError(ctx, "Unsupported schema version in file: \"" + tempBin + "\"");
                                    File.Delete(tempBin);
                                    return;
                                }
                                Program.History.Add(nf, string.Format("usb{0}", nf), Program.FireSystem.Id, sc.SchemaVersion);
                                ctx.Response.RedirectLocation = string.Format("client.html?id={0}", nf);
                            }
                            else
                            {
                                HttpWebServer.ResponseError(ctx, "Failed to convert the binary file to XML");
                            }
                        }
                        else
                        {
                            HttpWebServer.ResponseError(ctx, "Failed to read from USB");
                        }
                        // The temporary binary file is deleted after both a successful and a
                        // failed read.
                        File.Delete(tempBin);
                    }
                    break;
                case Commands.OpenLog:
                    {
                        var logs = Program.FireSystem.OpenLOG(ctx.Request.InputStream);
                        if (logs == null || !logs.Any())
                        {
                            HttpWebServer.ResponseError(ctx, "Failed to read the log file");
                        }
                        else
                        {
                            // A random id names the JSON file that log.html loads through the file
                            // query parameter.
                            int logId = Program.GenRandomInt(0, int.MaxValue);
                            var respath = Program.MapPath(string.Format("log{0}.json",
                                                          logId));
                            File.WriteAllBytes(respath, HttpWebServer.ToJSVar("logs", FireSystemLog.FromLogs(true, logs)));
                            ctx.Response.RedirectLocation = string.Format("log.html?file={0}", logId);
                        }
                    }
                    break;
                case Commands.OpenUSBLog:
                    {
                        ctx.Response.RedirectLocation = "log.html?file=usb";
                    }
                    break;
                case Commands.OpenFile:
                    {
                        string filename;
                        XmlDocument xml = null;
                        string oldOrTempPath = null;
                        string tempBin = null;
                        int newid = 0;
                        filename = Uri.UnescapeDataString(ctx.Request.Headers["Filename"]);
                        switch (ctx.Request.ContentType)
                        {
                            case "text/xml": // [CASE 1] - XML
                                {
                                    try
                                    {
                                        // External entities are not resolved when the uploaded XML
                                        // is loaded.
                                        xml = new XmlDocument { XmlResolver = null };
                                        xml.Load(ctx.Request.InputStream);
                                    }
                                    catch
                                    {
                                        HttpWebServer.ResponseError(ctx, "Cannot read XML file: \"" + filename + "\"");
                                        return;
                                    }
                                }
                                break;
                            case "application/octet-stream": // [CASE 2] - BIN
                                {
                                    // For binary uploads the id is reserved first so the
                                    // conversion can write its XML straight to that history file.
                                    newid = Program.History.NewId(out oldOrTempPath);
                                    tempBin = Program.TempFile("bin");
                                    using (var fs = File.Create(tempBin))
                                    {
                                        ctx.Request.InputStream.CopyTo(fs);
                                    }
                                }
                                break;
                            default:
                                HttpWebServer.ResponseError(ctx, "Unknown file type being opened");
                                return;
                        }
                        if (xml != null)
                        {
                            var sc = Program.FireSystem.FindSchemaContext(xml);
                            if (sc == null)
                            {
                                HttpWebServer.ResponseError(ctx, "Unsupported schema version in XML file: \"" + filename + "\"");
                                return;
                            }
                            // XML uploads get their id only after the schema check, so a file that
                            // is rejected uses up no history entry.
                            newid = Program.History.NewId();
                            Program.History.Add(newid, filename, Program.FireSystem.Id, sc.SchemaVersion);
                            Program.History.Update(newid, xml);
                        }
                        else if (oldOrTempPath != null && tempBin != null)
                        {
                            // On a system type other than FireSystem1MC the conversion fails.
                            bool binToXmlRet = (Program.FireSystem as FireSystem1MC)?.BinToXml(tempBin, oldOrTempPath, false) ?? false;
                            File.Delete(tempBin);
                            if (!binToXmlRet)
                            {
                                HttpWebServer.ResponseError(ctx, "Failed to convert the binary file to XML");
                                return;
                            }
                            var sc = Program.FireSystem.FindSchemaContext(oldOrTempPath);
                            if (sc == null)
                            {
                                HttpWebServer.ResponseError(ctx, "Unsupported schema version in file: \"" + filename + "\"");
                                return;
                            }
                            Program.History.Add(newid, filename, Program.FireSystem.Id, sc.SchemaVersion);
                        }

                        ctx.Response.RedirectLocation = string.Format("client.html?id={0}", newid);
                    }
                    break;
                default:
                    HttpWebServer.ResponseResource(ctx);
                    break;
            }
        }
    }
    internal class FireSystemM : FireSystem
    {
        public override FireSystemTypes Id => FireSystemTypes.S7000M;
        public override string DisplayName => "System 7000M";

        protected override IEnumerable<string> InternalSchemas => new[]
        {
            Properties.Resources.system7000M_en_10_xsd,
            Properties.Resources.system7000M_en_11_xsd,
        };

        /// <summary>
        /// The schema is written to a temporary file because the native loader takes a path. A
        /// nonzero return code turns validation off.
        /// </summary>
        protected override bool LoadXSD(SchemaContext schemaContext)
        {
            string file = Program.TempFile("xsd");
            int r;
            using (var xtw = new XmlTextWriter(file, new UTF8Encoding()))
            {
                schemaContext.Schema.Write(xtw);
            }
            switch(schemaContext.SchemaVersion)
            {
                case sysconf_10.schemaVersion:
                    r = sysconf_10.LoadXSD(file);
                    break;
                case sysconf_11.schemaVersion:
                    r = sysconf_11.LoadXSD(file);
                    break;
                default:
                    // This throws before the temporary file is deleted, so an unknown version
                    // leaves that file behind.
                    throw new ArgumentOutOfRangeException("unsupported version");
            }
            File.Delete(file);
            if (r != 0)
            {
                Console.WriteLine("Loading XSD:");
                Console.WriteLine("\t* XSD path: " + file);
                Console.WriteLine(string.Format("\t* Error Code: {0}", r));
                Console.WriteLine("\t* Validation is disabled !");
            }
            return r == 0;
        }

        /// <summary>
        /// A version with no native library returns null, and a caller that disposes the result
        /// would then fail on it.
        /// </summary>
        protected override NativeReleaser NativeValidate(string xml, int version)
        {
            switch (version)
            {
                case sysconf_10.schemaVersion:
                    return sysconf_10.ValidateXML(xml);
                case sysconf_11.schemaVersion:
                    return sysconf_11.ValidateXML(xml);
            }
            return null;
        }

        public override IEnumerable<FireSystemLog> OpenLOG(Stream stream)
        {
            var logs = new List<FireSystemLog>();
            if (stream == null || !stream.CanRead)
                return logs;
            // The message field reads at most 255 characters with %c, which writes no terminator,
            // so the buffer is sized 255 + 1 and cleared before each line to keep a terminator
            // after the message.
            const string fmt = "%d %d %d:%d:%d %d-%d-%d %255c";
            // The buffer is pinned so the native swscanf can write into it through a raw address;
            // it is reused for every line and freed once after the loop, also when the read fails.
            GCHandle gcMsg = GCHandle.Alloc(new char[255 + 1], GCHandleType.Pinned);
            int cd = 0;
            int pg, h, min, s, d, mo, y;
            pg = h = min = s = d = mo = y = 0;
            try
            {
                using (TextReader tr = new StreamReader(stream))
                {
                    string l;
                    while ((l = tr.ReadLine()) != null)
                    {
                        // swscanf returns the number of fields it filled; only a line giving all nine
                        // (eight integers plus the message) becomes a log entry, so headers, blank
                        // lines and partial lines are dropped without error.
                        Array.Clear((char[])gcMsg.Target, 0, 255 + 1);
                        if (msvcrt.swscanf1(l, fmt,
                            ref cd, ref pg, ref h, ref min, ref s, ref d, ref mo, ref y,
                            gcMsg.AddrOfPinnedObject()) == 9)
                        {
                            // The year field holds only the part after 2000, so a stored 21 becomes
                            // 2021. An out-of-range day, month or time makes this constructor throw,
                            // which ends the whole read: the log then counts as unreadable (null).
                            var dt = new DateTime(2000 + y, mo, d, h, min, s, DateTimeKind.Utc);
                            logs.Add(new FireSystemLog(cd,
                                dt.ToJSTime(),
                                Marshal.PtrToStringUni(gcMsg.AddrOfPinnedObject())));
                        }
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                logs = null;
            }
            finally
            {
                gcMsg.Free();
            }
            return logs;
        }



        protected virtual string BlankXml => Properties.Resources.blank7000M_xml;

        public override string BlankTemplate(bool fillCurrentDate=true)
        {
            string sBlank = BlankXml;
            if (fillCurrentDate && sBlank != null)
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(sBlank);

                // If the blank template has no date-created node, it is returned exactly as
                // stored.
                XmlElement root = xml.SelectSingleNode("/system-config/date-created") as XmlElement;
                if (root != null)
                {
                    //Fri Oct 22 15:40:41 2021
                    root.InnerText = DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", 
                        System.Globalization.CultureInfo.InvariantCulture);

                    // UTF8StringWriter makes the declaration say UTF-8 instead of the UTF-16 a
                    // plain StringWriter would give.
                    using (StringWriter sw = new UTF8StringWriter())
                    {
                        // Create a new XML writer using the StringWriter
                        using (XmlWriter xmlWriter = XmlWriter.Create(sw))
                        {
                            xml.Save(xmlWriter);
                        }

                        sBlank = sw.ToString();
                    }
                }
            }

            return sBlank;
        }
        public static bool Generate(GenerationTypes genType,
            SchemaContext schemaContext,
            XmlDocument xml, out byte[] content, out string[] errors)
        {
            string pxsd = Program.Settings.m_sys7000M.LanguageFile;
            string tzone = Program.Settings.m_sys7000M.TimeZone;
            // Repeats with new random names until a directory is created, so a name collision just
            // tries again. An error that never clears would make this loop forever.
            string MakeTempDir()
            {
                var td = Path.GetTempPath();
                while (true)
                {
                    try
                    {
                        return Directory.CreateDirectory(Path.Combine(td,
                            Path.GetFileNameWithoutExtension(Path.GetRandomFileName())))
                            .FullName;
                    }
                    catch { continue; }
                }
                
            }
            string outDir = MakeTempDir();
            string dataDir = MakeTempDir();
            // The schema and the configuration are written without a byte-order mark and with "\n"
            // line endings for the generated shell scripts.
            string sxsd = Path.Combine(dataDir, "system7000M-en.xsd");

            string tpath = Path.Combine(dataDir, Program.Settings.m_sys7000M.DefaultXmlFileName);
            string stmpl = Program.TempFile("sh");
            using (XmlWriter w = XmlWriter.Create(sxsd, new XmlWriterSettings()
            {
                Indent = true,
                CloseOutput = true,
                NewLineChars = "\n",
                Encoding = new UTF8Encoding(false),
            }))
            {
                schemaContext.Schema.Write(w);
            }

            using (XmlWriter w = XmlWriter.Create(tpath, new XmlWriterSettings()
            {
                Indent = true,
                CloseOutput = true,
                NewLineChars = "\n",
                Encoding = new UTF8Encoding(false),
            }))
            {
                xml.Save(w);
            }

            // The template resource is chosen by the numeric value of genType, for example
            // StartAddressing gives "7000M_2.sh".
            File.WriteAllBytes(stmpl, Properties.Resources.ResourceManager.GetObject(string.Format("7000M_{0}.sh", (int)genType)) as byte[]);

            Console.WriteLine("Generating scripts");
            Console.WriteLine("\t* XSD path: " + sxsd);
            Console.WriteLine("\t* XML path: " + tpath);
            Console.WriteLine("\t* Template: " + stmpl);
            Console.WriteLine("\t* Language: " + pxsd);
            Console.WriteLine("\t* TimeZone: " + tzone);
            Console.WriteLine("\t* Out path: " + outDir);

            var errs = new List<string>();
            // Each panel gets its own Panel_N folder. A panel whose number is missing or not
            // numeric is logged and skipped.
            foreach (var node in xml.SelectNodes("/system-config/system-panel"))
            {
                var xPanel = ((XmlNode)node).SelectSingleNode("panel-number");
                if (xPanel == null || !int.TryParse(xPanel.InnerText, out int panel))
                {
                    Console.WriteLine("Cannot parse panel number");
                }
                else
                {
                    string panelPath = Path.Combine(outDir, string.Format("Panel_{0}", panel));
                    if (!Directory.Exists(panelPath))
                    {
                        Directory.CreateDirectory(panelPath);
                    }
                    string opath = Path.Combine(panelPath, "7000M.sh");

                    Console.WriteLine(string.Format("Generating script for panel {0} : {1}", panel, opath));

                    NativeReleaser gsRet;
                    switch (schemaContext.SchemaVersion)
                    {
                        case sysconf_10.schemaVersion:
                            // For addressing, an empty configuration path is passed, so the script
                            // is built from the schema and template only.
                            gsRet = sysconf_10.GenerateScript(sxsd, (genType == GenerationTypes.StartAddressing ? string.Empty : tpath), stmpl, pxsd, tzone, opath, panel);
                            break;
                        case sysconf_11.schemaVersion:
                            gsRet = sysconf_11.GenerateScript(sxsd, (genType == GenerationTypes.StartAddressing ? string.Empty : tpath), stmpl, pxsd, tzone, opath, panel);
                            break;
                        default:
                            throw new ArgumentException("Unsupported schema verison");
                    }
                    // A non-zero result is a zero-terminated array of error strings. Errors from
                    // all panels are collected into one list.
                    if (gsRet.Data != IntPtr.Zero)
                    {
                        int i = 0;
                        while (true)
                        {
                            IntPtr ptr = Marshal.ReadIntPtr(gsRet.Data, IntPtr.Size * i);
                            if (ptr == IntPtr.Zero)
                                break;
                            string es = Marshal.PtrToStringAnsi(ptr);
                            Console.WriteLine(es);
                            errs.Add(es);
                            i++;
                        }
                    }

                    // Disposing hands the native result back to the library's own release
                    // function.
                    gsRet.Dispose();
                }
            }
            errors = errs.ToArray();

            try
            {
                File.Delete(sxsd);
                File.Delete(tpath);
                File.Delete(stmpl);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to delete temporary markup files for Xml->Bin conversion");
                Console.WriteLine(e.Message);
            }

            // The archive sits beside the output folder, with the same name plus a .zip extension,
            // so it is not packed into itself.
            var zipFileName = Path.ChangeExtension(outDir, "zip");
            try
            {
                // If zipping fails the error is only logged; the read below then fails as well and
                // the method returns false with empty content.
                ZipFile.CreateFromDirectory(outDir, zipFileName, CompressionLevel.NoCompression, false);
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot archive script files");
                Console.WriteLine(e.Message);
            }

            try
            {
                Directory.Delete(outDir, true);
                Directory.Delete(dataDir, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot remove temporary directory.");
                Console.WriteLine(e.Message);
            }

            try
            {
                // Returns true as soon as the archive is read, even when the script generator
                // reported errors; callers must check errors themselves.
                content = File.ReadAllBytes(zipFileName);
                File.Delete(zipFileName);
                return true;
            }
            catch (Exception e)
            {
                content = Array.Empty<byte>();
                Console.WriteLine("Cannot remove read or remove the temporary archive file");
                Console.WriteLine(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Any exception from the native call, or an unknown schema version, is treated as a failed
        /// rule.
        /// </summary>
        public static bool ValidateRule(int schemaVersion, string o, string a, string r, string s)
        {
            switch (schemaVersion)
            {
                case sysconf_10.schemaVersion:
                    try
                    {
                        return sysconf_10.ValidateRule(o, a, r, s) != 0;
                    }
                    catch
                    {

                    }

                    break;
                case sysconf_11.schemaVersion:
                    try
                    {
                        return sysconf_11.ValidateRule(o, a, r, s) != 0;
                    }
                    catch
                    {

                    }
                    break;
            }
            return false;
        }

        private static class sysconf_10
        {
            [DllImport("sysconf_10.dll", EntryPoint = "loadXSD", CharSet = CharSet.Ansi)]
            internal static extern int LoadXSD(string xsdPath);
            [DllImport("sysconf_10.dll", EntryPoint = "validateXML", CharSet = CharSet.Ansi)]
            private static extern
            IntPtr _ValidateXML(string xml);
            [DllImport("sysconf_10.dll", EntryPoint = "validateRule", CharSet = CharSet.Ansi)]
            internal static extern int ValidateRule(string o, string a, string r, string s);
            [DllImport("sysconf_10.dll", EntryPoint = "releaseMEM")]
            private static extern void _ReleaseMEM(IntPtr memory);
            [DllImport("sysconf_10.dll", EntryPoint = "generateScript", CharSet = CharSet.Ansi)]
            private static extern IntPtr _GenerateScript(string xsd, string xml, string templ, string lang, string tzone, string script, int panel);

            /// <summary>
            /// Version numbers for the native libraries start at 256, so 1.0 is 256 and 1.1 is 257.
            /// </summary>
            internal const int schemaVersion = 256 + 0;
            internal static NativeReleaser ValidateXML(string xml) => new NativeReleaser(_ValidateXML(xml), _ReleaseMEM);
            internal static NativeReleaser GenerateScript(string xsd, string xml, string templ, string lang, string tzone, string script, int panel) => new NativeReleaser(_GenerateScript(xsd, xml, templ, lang, tzone, script, panel), _ReleaseMEM);
        }
        private static class sysconf_11
        {
            [DllImport("sysconf_11.dll", EntryPoint = "loadXSD", CharSet = CharSet.Ansi)]
            internal static extern int LoadXSD(string xsdPath);
            [DllImport("sysconf_11.dll", EntryPoint = "validateXML", CharSet = CharSet.Ansi)]
            private static extern
            IntPtr _ValidateXML(string xml);
            [DllImport("sysconf_11.dll", EntryPoint = "validateRule", CharSet = CharSet.Ansi)]
            internal static extern int ValidateRule(string o, string a, string r, string s);
            [DllImport("sysconf_11.dll", EntryPoint = "releaseMEM")]
            private static extern void _ReleaseMEM(IntPtr memory);
            [DllImport("sysconf_11.dll", EntryPoint = "generateScript", CharSet = CharSet.Ansi)]
            private static extern IntPtr _GenerateScript(string xsd, string xml, string templ, string lang, string tzone, string script, int panel);
            [DllImport("sysconf_11.dll", EntryPoint = "schemaVersion")]
            internal static extern int SchemaVersion();

            internal const int schemaVersion = 256 + 1;
            internal static NativeReleaser ValidateXML(string xml) => new NativeReleaser(_ValidateXML(xml), _ReleaseMEM);
            internal static NativeReleaser GenerateScript(string xsd, string xml, string templ, string lang, string tzone, string script, int panel) => new NativeReleaser(_GenerateScript(xsd, xml, templ, lang, tzone, script, panel), _ReleaseMEM);
        }
        internal enum GenerationTypes
        {
            LoadConfiguration,
            LoadConfigurationCan0,
            StartAddressing,
        }
        private static class msvcrt
        {
            [DllImport("msvcrt.dll", EntryPoint = "swscanf", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int swscanf1(string ws, string format, ref int code, ref int code2, ref int h, ref int mi, ref int s, ref int d, ref int mo, ref int y, IntPtr msg);
        }
    }
    /// <summary>
    /// Reports UTF-8 and uses "\n" for new lines, so XML written through it declares UTF-8 and has
    /// Unix line endings.
    /// </summary>
    internal class UTF8StringWriter : StringWriter
    {
        public override string NewLine => "\n";
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
    internal abstract class FireSystem
    {
        protected FireSystem()
        {
            // This runs inside the base constructor, so any override it reaches, such as
            // InternalSchemas or LoadXSD, must not depend on fields set in a derived constructor.
            LoadSchema();
        }
        public abstract FireSystemTypes Id { get; }
        public abstract string DisplayName { get; }
        protected abstract IEnumerable<string> InternalSchemas { get; }
        protected abstract bool LoadXSD(SchemaContext schemaContext);
        protected bool ValidationAllowed { get; set; } = false;
        protected abstract NativeReleaser NativeValidate(string xml, int version);
        private SchemaContext[] SchemaContexts = Array.Empty<SchemaContext>();
        /// <summary>
        /// The current schema is the loaded one with the highest version number; it is null when
        /// nothing loaded, and it throws if two contexts share that highest number.
        /// </summary>
        public SchemaContext SchemaContext => SchemaContexts.SingleOrDefault(sc => sc.SchemaVersion == SchemaContexts.Max(sc2 => sc2.SchemaVersion));

        /// <summary>
        /// With a path, only that single file is loaded and a read failure returns early, leaving
        /// the schemas and ValidationAllowed as they were. Without a path, every built-in schema is
        /// loaded.
        /// </summary>
        public void LoadSchema(string path = null)
        {
            if (path != null)
            {
                var loaded = new SchemaContext[1];
                try
                {
                    loaded[0] = new SchemaContext();
                    loaded[0].LoadSchema(File.ReadAllText(path));
                }
                catch (Exception x)
                {
                    Console.WriteLine("Failed to load XSD file. Error = " + x.Message);
                    return;
                }
                loaded[0].Nls.SetInternal(Id);
                SchemaContexts = loaded;
            }
            else
            {
                var sList = new List<SchemaContext>(InternalSchemas.Count());
                foreach (var isEn in InternalSchemas)
                {
                    var sc = new SchemaContext();
                    sc.LoadSchema(isEn);
                    sc.Nls.SetInternal(Id);
                    sList.Add(sc);
                }
                SchemaContexts = sList.ToArray();
            }

            bool allSucc = true;
            foreach(var c in SchemaContexts)
            {
                // Every context is passed to LoadXSD even after one fails; validation is turned on
                // only if all of them succeed.
                var stat = LoadXSD(c);
                allSucc &= stat;
            }

            ValidationAllowed = allSucc;
        }
        public void Validate(XmlDocument xml, IList<string> errorLogger)
        {
            if (!this.ValidationAllowed)
            {
                // An empty XPath is added before each message so this case keeps the same
                // two-entry layout as the native errors.
                errorLogger.Add(string.Empty);
                errorLogger.Add("Validation was disabled");
                return;
            }
            var sc = FindSchemaContext(xml);
            if (sc == null)
            {
                errorLogger.Add(string.Empty);
                errorLogger.Add("Unsupported version");
                return;
            }
            string sxml;
            using (var sw = new UTF8StringWriter())
            {
                using (var xtw = XmlWriter.Create(sw, new XmlWriterSettings()
                {
                    Encoding = new UTF8Encoding(true),
                    OmitXmlDeclaration = false,
                    NewLineChars = "\n",
                    Indent = true
                }))
                {
                    xml.WriteTo(xtw);
                }
                // A trailing newline is added after the document before it is passed to the native
                // validator.
                sw.WriteLine();
                sw.Close();
                sxml = sw.ToString();
            }

            using (var vr = NativeValidate(sxml, sc.SchemaVersion))
            {
                if (vr.Data == IntPtr.Zero)
                    return;/* no error */
                int i = 0;
                string xpath;
                IntPtr kip;
                do
                {
                    xpath = string.Empty;
                    // The native result is a zero-terminated array of string pointers read in
                    // pairs: an error message, then its location. A zero in the first slot of a
                    // pair ends the list.
                    kip = Marshal.ReadIntPtr(vr.Data, IntPtr.Size * (i++));
                    if (kip == IntPtr.Zero)
                        break;
                    string koder = Marshal.PtrToStringAnsi(kip);
                    const string kstr = "errmsg ";
                    int kindex = koder.IndexOf(kstr);
                    // Text after "errmsg " is kept as the error; without that marker the whole
                    // string is used.
                    string ecode = kindex != -1 ? koder.Substring(kindex + kstr.Length) : koder;
                    // A zero in the second slot of a pair still records the error, with an empty
                    // XPath, and then ends the loop through the while condition.
                    kip = Marshal.ReadIntPtr(vr.Data, IntPtr.Size * (i++));
                    if (kip != IntPtr.Zero)
                    {
                        string path = Marshal.PtrToStringAnsi(kip);
                        const string xpstr = "XPATH: ";
                        int xpindex = path.IndexOf(xpstr);
                        if (xpindex != -1)
                        {
                            xpath = path.Substring(xpindex + xpstr.Length);
                        }
                    }
                    // The logger always gets two entries per error, the XPath first and the
                    // message second, so readers of the list must take items in pairs.
                    errorLogger.Add(xpath);
                    errorLogger.Add(ecode);
                }
                while (kip != IntPtr.Zero);
            }
        }
        public abstract IEnumerable<FireSystemLog> OpenLOG(Stream stream);
        public abstract string BlankTemplate(bool fillCurrentDate = true);
        /// <summary>
        /// The first context whose version node matches its version name wins. With fallToLatest
        /// the newest schema is returned instead of null.
        /// </summary>
        public SchemaContext FindSchemaContext(XmlDocument doc, bool fallToLatest = false)
        {
            foreach (var sc in SchemaContexts)
            {
                var xVersion = doc.SelectSingleNode(sc.SchemaVersionXPath);
                if (xVersion != null && xVersion.Value == sc.SchemaVersionName)
                    return sc;
            }
            if (fallToLatest)
                return SchemaContext;
            Console.WriteLine("Unsupported schema version");
            return null;
        }
        public SchemaContext FindSchemaContext(string xmlFile, bool fallToLatest = false)
        {
            // The resolver is set to null so loading a file never fetches external entities or
            // DTDs.
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(xmlFile);
            return FindSchemaContext(doc, fallToLatest);
        }
        public SchemaContext FindSchemaContext(int version) => SchemaContexts.FirstOrDefault(sc => sc.SchemaVersion == version);
    }
    internal class FireSystemLog
    {
        public FireSystemLog(int c, long t, string l)
        {
            code = c;
            time = t;
            log = l;
        }
        public int code;
        public long time;
        public string log;
        public static long[] MinMaxTime(IEnumerable<FireSystemLog> logs)
        {
            // Both bounds start at the current time, so the range always includes now. An empty
            // input gives now for both bounds.
            long[] minmax = new long[] { DateTime.UtcNow.ToJSTime(), DateTime.UtcNow.ToJSTime() };
            foreach (FireSystemLog log in logs)
            {
                minmax[0] = Math.Min(minmax[0], log.time);
                minmax[1] = Math.Max(minmax[1], log.time);
            }
            return minmax;
        }
        public static long[] MinMaxTime(IDictionary<string, IEnumerable<FireSystemLog>> logs)
        {
            long[] minmax = new long[] { DateTime.UtcNow.ToJSTime(), DateTime.UtcNow.ToJSTime() };
            foreach (var p in logs)
                foreach (FireSystemLog log in p.Value)
                {
                    minmax[0] = Math.Min(minmax[0], log.time);
                    minmax[1] = Math.Max(minmax[1], log.time);
                }
            return minmax;
        }
        public static IEnumerable<int> Codes(IEnumerable<FireSystemLog> logs)
        {
            // A set is used so each code appears once, whatever order the input has.
            var all = new HashSet<int>();
            foreach (FireSystemLog log in logs)
            {
                all.Add(log.code);
            }
            return all;
        }
        public static IEnumerable<int> Codes(IDictionary<string, IEnumerable<FireSystemLog>> logs)
        {
            var all = new HashSet<int>();
            foreach (var p in logs)
                foreach (FireSystemLog log in p.Value)
                {
                    all.Add(log.code);
                }

            return all;
        }
        public static string FromLogs(bool isLocal, IEnumerable<FireSystemLog> logs)
        {
            return JsonConvert.SerializeObject(new
            {
                local = isLocal,
                files = new Dictionary<string, IEnumerable<FireSystemLog>>()
                {
                    { "_", logs },
                },
                codes = FireSystemLog.Codes(logs),
                time = FireSystemLog.MinMaxTime(logs)
            });
        }
        public static string FromLogs(bool isLocal, IDictionary<string, IEnumerable<FireSystemLog>> logs)
        {
            return JsonConvert.SerializeObject(new
            {
                local = isLocal,
                files = logs,
                codes = FireSystemLog.Codes(logs),
                time = FireSystemLog.MinMaxTime(logs)
            });
        }
    }
}
