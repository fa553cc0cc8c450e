/*
 * Implements the 7000M fire system on two native libraries, sysconf_10.dll and sysconf_11.dll, one
 * per schema version; each step switches on the context's version to pick the library. LoadXSD
 * hands a schema to its library, and NativeValidate and ValidateRule forward to it. Generate
 * writes the schema, the configuration and a script template to temporary files, asks the library
 * for one script per panel and returns them zipped. OpenLOG parses the panel's text log with the C
 * runtime's swscanf, and BlankTemplate returns the blank configuration with its creation date
 * filled in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace MideDex.UniConfig
{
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
        /// The library loads the schema from a path, so the schema is written to a temporary file
        /// and deleted right after the call. A version other than the two libraries' throws, and
        /// the base LoadSchema does not catch that.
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
                    throw new ArgumentOutOfRangeException("unsupported version");
            }
            File.Delete(file);
            // A nonzero code means the library did not load the schema; the false result turns
            // validation off in the base LoadSchema.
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
        /// Returns null for a version that has no library.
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
            // A null or unreadable stream gives an empty list, while a bad date gives null, so an
            // empty log and a broken one come back differently.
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
            // These are declared once, outside the loop. A line is used only when swscanf returns
            // 9, which means all eight numbers and the message were assigned from that same line.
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
                        Array.Clear((char[])gcMsg.Target, 0, 255 + 1);
                        // Lines that fill fewer than nine fields are skipped without error. The
                        // numbers are read in order as code, a second value, hour, minute, second,
                        // day, month and year.
                        if (msvcrt.swscanf(l, fmt,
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
                // The partial list is discarded, and DownloadLOG then reports failure.
                logs = null;
            }
            finally
            {
                gcMsg.Free();
            }
            return logs;
        }



        protected virtual string BlankXml => Properties.Resources.blank7000M_xml;

        /// <summary>
        /// Without fillCurrentDate, or when the blank has no /system-config/date-created element,
        /// the resource text is returned unchanged. Otherwise the document is parsed, the date
        /// replaced and the document written out again.
        /// </summary>
        public override string BlankTemplate(bool fillCurrentDate=true)
        {
            string sBlank = BlankXml;
            if (fillCurrentDate && sBlank != null)
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(sBlank);

                XmlElement root = xml.SelectSingleNode("/system-config/date-created") as XmlElement;
                // The date is the local time formatted with the invariant culture, so day and
                // month names stay English under any system locale.
                if (root != null)
                {
                    //Fri Oct 22 15:40:41 2021
                    root.InnerText = DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", 
                        System.Globalization.CultureInfo.InvariantCulture);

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
        /// <summary>
        /// Returns true when the zip was read back, even if the library reported errors; those
        /// errors arrive in errors and are also printed. content is the zip with one
        /// Panel_&lt;number&gt;/7000M.sh per panel, or empty on false. The language file, the time
        /// zone and the XML file name come from Program.Settings.
        /// </summary>
        public static bool Generate(GenerationTypes genType,
            SchemaContext schemaContext,
            XmlDocument xml, out byte[] content, out string[] errors)
        {
            string languageFile = Program.Settings.m_sys7000M.LanguageFile;
            string tzone = Program.Settings.m_sys7000M.TimeZone;
            // Tries again with a new random name after any exception from CreateDirectory. The
            // random name's extension is removed, so the later zip name is the folder path plus
            // .zip.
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
            // outDir is zipped as a whole, so it receives only the scripts, and the inputs go to
            // the separate dataDir.
            string outDir = MakeTempDir();
            string dataDir = MakeTempDir();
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

            // The template resource is chosen by the numeric value of genType: StartAddressing,
            // the third member, selects 7000M_2.sh.
            File.WriteAllBytes(stmpl, Properties.Resources.ResourceManager.GetObject(string.Format("7000M_{0}.sh", (int)genType)) as byte[]);

            Console.WriteLine("Generating scripts");
            Console.WriteLine("\t* XSD path: " + sxsd);
            Console.WriteLine("\t* XML path: " + tpath);
            Console.WriteLine("\t* Template: " + stmpl);
            Console.WriteLine("\t* Language: " + languageFile);
            Console.WriteLine("\t* TimeZone: " + tzone);
            Console.WriteLine("\t* Out path: " + outDir);

            var errs = new List<string>();
            // Each system-panel element gives one script. A panel whose panel-number is missing or
            // not an integer is skipped with only a console message, and two panels with the same
            // number use the same output path.
            foreach (XmlNode node in xml.SelectNodes("/system-config/system-panel"))
            {
                var xPanel = node.SelectSingleNode("panel-number");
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
                            // For StartAddressing the library is given an empty XML path instead
                            // of the configuration written above.
                            gsRet = sysconf_10.GenerateScript(sxsd, (genType == GenerationTypes.StartAddressing ? string.Empty : tpath), stmpl, languageFile, tzone, opath, panel);
                            break;
                        case sysconf_11.schemaVersion:
                            gsRet = sysconf_11.GenerateScript(sxsd, (genType == GenerationTypes.StartAddressing ? string.Empty : tpath), stmpl, languageFile, tzone, opath, panel);
                            break;
                        default:
                            throw new ArgumentException("Unsupported schema verison");
                    }
                    // A non-null result is a null-terminated array of ANSI error strings; each is
                    // printed and collected across all panels.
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

                    // Disposed for each panel, after its strings have been copied into managed
                    // text.
                    gsRet.Dispose();
                }
            }
            errors = errs.ToArray();

            // Cleanup failures are only printed and do not stop the archive step.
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

            // outDir has no extension, so ChangeExtension appends .zip and the archive sits beside
            // the folder rather than inside it. That keeps the archive out of its own contents and
            // lets the folder be deleted afterwards.
            var zipFileName = Path.ChangeExtension(outDir, "zip");
            try
            {
                // Stored without compression and without the base folder name, so the archive root
                // holds the Panel_<number> folders.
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

            // Reading the archive back is the only way to return true; a zip step that failed
            // above shows up here as a failed read.
            try
            {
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
        /// Forwards to the library for the given version and returns true for a nonzero answer; an
        /// unknown version or any exception from the native call gives false.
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

        /// <summary>
        /// P/Invoke bindings for one library version. The wrappers pair each returned pointer with
        /// that same library's releaseMEM in a NativeReleaser.
        /// </summary>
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
            /// Ties this library to a SchemaContext version constant, which the switch cases above
            /// match on.
            /// </summary>
            internal const int schemaVersion = SchemaContext.V10;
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

            internal const int schemaVersion = SchemaContext.V11;
            internal static NativeReleaser ValidateXML(string xml) => new NativeReleaser(_ValidateXML(xml), _ReleaseMEM);
            internal static NativeReleaser GenerateScript(string xsd, string xml, string templ, string lang, string tzone, string script, int panel) => new NativeReleaser(_GenerateScript(xsd, xml, templ, lang, tzone, script, panel), _ReleaseMEM);
        }
        /// <summary>
        /// The numeric value of each member names a script template resource, so reordering the
        /// members changes which template is used.
        /// </summary>
        internal enum GenerationTypes
        {
            LoadConfiguration,
            LoadConfigurationCan0,
            StartAddressing,
        }
        /// <summary>
        /// Binds the C runtime's variadic swscanf with fixed arguments: eight int references for
        /// the numbers and a raw pointer for the message buffer, using the cdecl convention and
        /// wide strings.
        /// </summary>
        private static class msvcrt
        {
            [DllImport("msvcrt.dll", EntryPoint = "swscanf", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int swscanf(string ws, string format, ref int code, ref int code2, ref int h, ref int mi, ref int s, ref int d, ref int mo, ref int y, IntPtr msg);
        }
    }
}
