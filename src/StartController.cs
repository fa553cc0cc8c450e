/*
 * Handles a request by the command named in its Command-name header, and answers most commands
 * with a redirect to the page that shows the result. New, an uploaded file and a USB read each get
 * a history id, a file at the path History gives for that id, and an entry with the current fire
 * system's id and the schema version found for the file. The redirect then opens client.html for
 * that id. A log upload is written to a JSON file that is opened through log.html. A missing or
 * unknown command falls through to serving the requested resource.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace MideDex.UniConfig
{
    internal static class StartController
    {
        public static void ProcessRequest(System.Net.HttpListenerContext ctx)
        {
            // A missing header or a name that is not a Commands member fails to parse and becomes
            // None, which has no case and so reaches the default branch. Enum.TryParse also
            // accepts digits, which select the member with that value.
            if (!Enum.TryParse(ctx.Request.Headers["Command-name"], out Commands cmd))
            {
                cmd = Commands.None;
            }
            switch (cmd)
            {
                case Commands.New:
                    {
                        string newpath;
                        // NewId gives back the path for the new id. The blank template is written
                        // there before the entry is added under the fixed name newFile.xml.
                        int nf = Program.History.NewId(out newpath);
                        File.WriteAllText(newpath, Program.FireSystem.BlankTemplate());
                        Program.History.Add(nf, "newFile.xml", Program.FireSystem.Id, Program.FireSystem.SchemaContext.SchemaVersion);
                        ctx.Response.RedirectLocation = string.Format("client.html?id={0}", nf);
                    }
                    break;
                case Commands.DeleteFile:
                    {
                        // A missing header converts to 0, and a header that is not a number makes
                        // Convert.ToInt32 throw.
                        int fileId = Convert.ToInt32(ctx.Request.Headers["File-id"]);
                        Program.History.Delete(fileId);
                    }
                    break;
                case Commands.OpenUSB:
                    {
                        string tempBin = Program.TempFile("bin");
                        // Only a FireSystem1MC can read a device. On any other system the cast
                        // gives null, the ?? turns that into false, and the answer is the USB read
                        // error.
                        if ((Program.FireSystem as FireSystem1MC)?.DownloadBIN(tempBin) ?? false)
                        {
                            string tempXml;
                            int nf = Program.History.NewId(out tempXml);
                            // The conversion gets true only when the Read-type header is exactly
                            // addressing.
                            if ((Program.FireSystem as FireSystem1MC).BinToXml(tempBin, tempXml, ctx.Request.Headers["Read-type"] == "addressing"))
                            {
                                var sc = Program.FireSystem.FindSchemaContext(tempXml);
                                if (sc == null)
                                {
                                    HttpWebServer.ResponseError(ctx, "Unsupported schema version in file: \"" + tempBin + "\"");
                                    File.Delete(tempBin);
                                    return;
                                }
                                // The entry is named usb followed by its id, for example usb42 for
                                // id 42.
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
                        // This line is reached on success and on both failures, so the temporary
                        // binary is removed on every path except the early return, which deletes
                        // it itself.
                        File.Delete(tempBin);
                    }
                    break;
                case Commands.OpenLog:
                    {
                        var logs = Program.FireSystem.OpenLOG(ctx.Request.InputStream);
                        // A null or empty result counts as a failed read.
                        if (logs == null || !logs.Any())
                        {
                            HttpWebServer.ResponseError(ctx, "Failed to read the log file");
                        }
                        else
                        {
                            // The log file gets a random number as its name, and the page is sent
                            // to that number, for example log123.json opened as log.html?file=123.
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
                        // No file is written here; log.html is given the fixed value usb instead
                        // of a number.
                        ctx.Response.RedirectLocation = "log.html?file=usb";
                    }
                    break;
                case Commands.OpenFile:
                    {
                        string filename;
                        XmlDocument xml = null;
                        string historyFile = null;
                        string tempBin = null;
                        int newid = 0;
                        // Uri.UnescapeDataString throws when the Filename header is missing.
                        filename = Uri.UnescapeDataString(ctx.Request.Headers["Filename"]);
                        // The content type must match exactly, so a type with extra parameters,
                        // such as a charset, falls to the error branch.
                        switch (ctx.Request.ContentType)
                        {
                            case "text/xml": // XML
                                {
                                    try
                                    {
                                        // With XmlResolver set to null, the document is loaded
                                        // without resolving any external entities or DTDs it
                                        // references.
                                        xml = new XmlDocument { XmlResolver = null };
                                        xml.Load(ctx.Request.InputStream);
                                    }
                                    catch
                                    {
                                        // No id has been taken and no file written yet, so nothing
                                        // is left behind by this return.
                                        HttpWebServer.ResponseError(ctx, "Cannot read XML file: \"" + filename + "\"");
                                        return;
                                    }
                                }
                                break;
                            case "application/octet-stream": // BIN
                                {
                                    // For a binary, the id and its history path are taken first,
                                    // because the conversion writes its XML straight to that path.
                                    newid = Program.History.NewId(out historyFile);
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
                            // On the XML path, the id is taken only after the schema check passes,
                            // and Update then stores the parsed document under it.
                            var sc = Program.FireSystem.FindSchemaContext(xml);
                            if (sc == null)
                            {
                                HttpWebServer.ResponseError(ctx, "Unsupported schema version in XML file: \"" + filename + "\"");
                                return;
                            }
                            newid = Program.History.NewId();
                            Program.History.Add(newid, filename, Program.FireSystem.Id, sc.SchemaVersion);
                            Program.History.Update(newid, xml);
                        }
                        else if (historyFile != null && tempBin != null)
                        {
                            // On a system type other than FireSystem1MC the conversion fails.
                            bool binToXmlRet = (Program.FireSystem as FireSystem1MC)?.BinToXml(tempBin, historyFile, false) ?? false;
                            // The temporary binary is deleted before the outcome is checked, so it
                            // is gone on every way out of this branch.
                            File.Delete(tempBin);
                            if (!binToXmlRet)
                            {
                                HttpWebServer.ResponseError(ctx, "Failed to convert the binary file to XML");
                                return;
                            }
                            var sc = Program.FireSystem.FindSchemaContext(historyFile);
                            if (sc == null)
                            {
                                HttpWebServer.ResponseError(ctx, "Unsupported schema version in file: \"" + filename + "\"");
                                return;
                            }
                            Program.History.Add(newid, filename, Program.FireSystem.Id, sc.SchemaVersion);
                        }

                        // This is reached only after one of the branches has added the history
                        // entry, since every failure returns earlier.
                        ctx.Response.RedirectLocation = string.Format("client.html?id={0}", newid);
                    }
                    break;
                default:
                    // None, and every command without a case above, is served as a resource.
                    HttpWebServer.ResponseResource(ctx);
                    break;
            }
        }
    }
}
