/*
 * Routes HTTP requests for the configuration client by the Command-name header. A missing or
 * unknown command falls back to HttpWebServer.ResponseResource, Import and ValidateRule have their
 * own handlers, and every other command runs one shared pipeline. That pipeline turns a JSON body
 * into XML, finds the schema context and name tree, restores child order against the tree, encodes
 * data-ui attributes and stamps an md5-hash attribute. The command's CommandNameAttribute flags
 * then decide whether the XML is serialized to bytes, written to history and validated, before a
 * command-specific response is sent. Import reverses the encoding and returns JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
namespace MideDex.UniConfig
{
    static class ClientController
    {
        /// <summary>
        /// The header is parsed twice. Enum.TryParse here matches enum member names, while
        /// CommandNameAttribute.Parse further down matches the Command string in each member's
        /// attribute, case-insensitively, to get the flags.
        /// </summary>
        public static void ProcessRequest(HttpListenerContext ctx)
        {
            Commands command;

            // A missing or unparseable header yields Commands.None.
            if (!Enum.TryParse(ctx.Request.Headers["Command-name"], out command))
                command = Commands.None;

            switch (command)
            {
            case Commands.None:
                HttpWebServer.ResponseResource(ctx);
                break;

            case Commands.Import:
                HandleImportCommand(ctx);
                break;

            case Commands.ValidateRule:
                HandleValidateRuleCommand(ctx);
                break;

            default:
                XmlDocument xml = null;

                using (StreamReader sr = new StreamReader(ctx.Request.InputStream))
                {
                    // The body is JSON, converted to XML by Newtonsoft; every later step in this
                    // branch works on this document.
                    xml = JsonConvert.DeserializeXmlNode(sr.ReadToEnd());
                }

                SchemaContext sctx = Program.FireSystem.FindSchemaContext(xml, true);
                // The first entry of the name tree is the root against which child element order
                // is checked.
                NameTreeEntry treeEntry = sctx.NameTree.Values.FirstOrDefault();

                // Exporting partial tree and partial tree validation/history update flows are incompatible
                // To deal with this, validate only under the assumption of full tree export.
                if (command == Commands.Export) {
                    // The first two segments are dropped, so "/root/a/b" splits to "", "root",
                    // "a", "b" and leaves "a", "b", descending to the entry for a and then to its
                    // child b.
                    string[] extPath = ctx.Request.Headers["Partial-xpath"].Split('/').Skip(2).ToArray();
                    for (int i = 0; i < extPath.Length; i++) {
                        var pathNode = extPath[i];
                        // Empty segments, such as those from a trailing slash, are skipped; each
                        // other segment selects the child entry whose key equals it.
                        if (!string.IsNullOrEmpty(pathNode))
                            treeEntry = treeEntry.Values[treeEntry.Keys.IndexOf(pathNode)];
                    }
                }

                //validate the order
                ValidateOrder(xml.DocumentElement, treeEntry);

                //encode nodes and attributes with data-ui-* attributes
                DataUI.EncodeDataUI(xml.DocumentElement);
 
                // C# evaluates the receiver before the right side, so the empty md5-hash attribute
                // is already attached when Hash() runs.
                xml.DocumentElement.Attributes.Append(xml.CreateAttribute("md5-hash")).Value = xml.Hash();

                byte[] bin = null;
                CommandNameAttribute cna;

                // cna supplies the flags for the command, while the switch below still branches on
                // the enum value parsed earlier.
                CommandNameAttribute.Parse<Commands>(ctx.Request.Headers["Command-name"], out cna);

                if (cna.Does(CommandFlags.SaveLocal))
                {
                    // Indented output with LF line ends and UTF-8 without a byte order mark; these
                    // bytes are the download body for SaveAs and Export.
                    XmlWriterSettings xws = new XmlWriterSettings()
                    {
                        Indent = true,
                        CloseOutput = true,
                        NewLineChars = "\n",
                        Encoding = new UTF8Encoding(false)
                    };

                    // add local save to history
                    using (var stw = new UTF8StringWriter())
                    {
                        using (var xmlwriter = XmlWriter.Create(stw, xws))
                        {
                            xml.Save(xmlwriter);
                        }

                        stw.Flush();
                        bin = stw.ToString().ToBytes();
                    }

                    // History is only updated for commands that also save locally, and only when
                    // the query string has an integer id; otherwise the update is skipped without
                    // an error.
                    if (cna.Does(CommandFlags.UpdateHistory)) {
                        int hid;
                        // update history if requested
                        if (int.TryParse(ctx.Request.QueryString["id"], out hid))
                            Program.History.Update(hid, xml);
                    }
                }

                // Stays empty when the command lacks the Validate flag.
                IEnumerable<string> errors = Enumerable.Empty<string>();

                // The Valid header is added before the command-specific response below is written.
                if (cna.Does(CommandFlags.Validate))
                    ctx.Response.AddHeader("Valid", Validate(xml, sctx, out errors) ? "yes" : "no");

                switch (command)
                {
                case Commands.SaveAs:
                    // The download form depends on the active fire system type; for other types
                    // nothing is written in this case.
                    switch (Program.FireSystem.Id)
                    {
                    case FireSystemTypes.S7000M:
                        HttpWebServer.ResponseDownload(ctx, bin,
                            Program.Settings.m_sys7000M.DefaultXmlFileName);
                        break;

                    case FireSystemTypes.S70001MC:
                        {
                            var fs7000 = Program.FireSystem as FireSystem1MC;

                            // Only "xml" and "bin" produce a response; any other value leaves this
                            // case without writing one.
                            string format = ctx.Request.Headers["Saveas-format"];

                            // make an xml copy of configuration ...
                            if (format == "xml")
                            {
                                HttpWebServer.ResponseDownload(ctx, bin,
                                    Program.Settings.m_sys7000_1MC.DefaultXmlFileName);

                                break;
                            }

                            // request to save as binary
                            if (format == "bin")
                            {
                                // the bin buffer variable now takes up the full config tree
                                // with added metadata and encoding attributes
                                // thus we need to pass an xml representation here
                                // luckily if we do it this way, conversion will take place
                                // before any fusion rules are transformed
                                // ( this has to be so, because knowledge of node-hash
                                // association is lost prior to the call to serialize here )
                                if (fs7000 != null && fs7000.XmlToBin(sctx.Schema, xml, out bin)) {
                                    HttpWebServer.ResponseDownload(ctx, bin,
                                        Program.Settings.m_sys7000_1MC.DefaultBinFileName);
                                } else {
                                    HttpWebServer.ResponseError(ctx, "Failed to convert XML to Binary");
                                }

                                break;
                            }
                        }
                        break;
                    }
                    break;

                case Commands.SaveUSB:
                    // XmlToBin here outputs the path of a temporary binary file instead of bytes,
                    // which UploadBIN then writes to the device.
                    FireSystem1MC fs = Program.FireSystem as FireSystem1MC;
                    string binFile = null;

                    if (fs == null || !fs.XmlToBin(sctx.Schema, xml, out binFile)) {
                        HttpWebServer.ResponseError(ctx, "Failed to convert XML to Binary");
                        break;
                    }

                    if (!fs.UploadBIN(binFile)) {
                        HttpWebServer.ResponseError(ctx, "Failed write to the USB device");
                    }

                    // The temporary file is deleted whether or not the upload succeeded; a failed
                    // delete is only logged to the console.
                    try { File.Delete(binFile); } catch (Exception e) {
                        Console.WriteLine("Failed to delete temporary binary file for USB upload");
                        Console.WriteLine(e.Message);
                    }

                    break;

                case Commands.Export:
                    HttpWebServer.ResponseDownload(ctx, bin);
                    break;

                case Commands.Validate:
                    // Errors come in pairs, an XPath line then a message line, as built in
                    // Validate; with no errors no body is written here and only the Valid header
                    // carries the result.
                    if (errors.Any())
                    {
                        HttpWebServer.ResponseString(ctx, string.Join("\n", errors), true);
                    }
                    break;

                case Commands.Generate:
                    FireSystemM.GenerationTypes genType;
                    // A missing or unknown Generation-type header falls back to LoadConfiguration.
                    if (!Enum.TryParse(ctx.Request.Headers["Generation-type"], out genType))
                        genType = FireSystemM.GenerationTypes.LoadConfiguration;

                    byte[] archive;
                    string[] messages;

                    if (FireSystemM.Generate(genType, sctx, xml, out archive, out messages))
                        HttpWebServer.ResponseDownload(ctx, archive);

                    // Messages are written whether or not Generate succeeded.
                    if (messages.Any())
                    {
                        HttpWebServer.ResponseString(ctx, string.Join("\n", messages), true);
                    }
                    break;
                }
                break;
            }
        }

        /// <summary>
        /// Takes a raw XML text body, strips the data-ui encoding and md5-hash attribute that the
        /// shared pipeline adds, and returns the document element as JSON.
        /// </summary>
        private static void HandleImportCommand(HttpListenerContext ctx)
        {
            XmlDocument xml = null;

            using (StreamReader sr = new StreamReader(ctx.Request.InputStream))
            {
                string line = sr.ReadToEnd();
                // Text before the first '<' and after the last '>' is discarded: for "xx<a/>yy"
                // the indices 2 and 5 give Substring(2, 4), which is "<a/>".
                int outerOpenBraceIdx = line.IndexOf('<');
                int outerCloseBraceIdx = line.LastIndexOf('>');

                if (outerOpenBraceIdx < 0 || outerCloseBraceIdx < 0) {
                    HttpWebServer.ResponseError(ctx, "Cannot process the request. No valid XML");
                    return;
                }

                xml = new XmlDocument();

                try {
                    xml.LoadXml(line.Substring(outerOpenBraceIdx,
                        outerCloseBraceIdx - outerOpenBraceIdx + 1));
                } catch (Exception e) {
                    // Any parse failure is reported with the parser's message and nothing else is
                    // written.
                    HttpWebServer.ResponseError(ctx, "Cannot load XML file due to: " + e.Message);
                    return;
                }
            }

            if (xml.DocumentElement == null)
            {
                HttpWebServer.ResponseError(ctx, "Rootless XML");
                return;
            }

            // Reverses DataUI.EncodeDataUI and drops the hash attribute, so the JSON holds only
            // configuration content.
            DataUI.DecodeDataUI(xml.DocumentElement);
            xml.DocumentElement.RemoveAttribute("md5-hash");

            ctx.Response.AddHeader("Content-type", "application/json");
            HttpWebServer.ResponseString(ctx,
                JsonConvert.SerializeXmlNode(xml.DocumentElement), true);
        }

        /// <summary>
        /// Expects a JSON array of exactly four strings and an integer id query parameter; the rule
        /// is checked against the schema version stored in history for that id, where 0 is treated
        /// as unsupported.
        /// </summary>
        private static void HandleValidateRuleCommand(HttpListenerContext ctx) {
            List<string> ruleArguments = null;

            using (StreamReader sr = new StreamReader(ctx.Request.InputStream)) {
                ruleArguments = JsonConvert.DeserializeObject<List<string>>(sr.ReadToEnd());
            }

            if (ruleArguments == null || ruleArguments.Count != 4) {
                HttpWebServer.ResponseError(ctx, "invalid arguments");
                return;
            }

            int hid = 0;
            // The id is read by parsing the raw URL query rather than through Request.QueryString.
            if (!int.TryParse(HttpUtility.ParseQueryString(ctx.Request.Url.Query)["id"], out hid)) {
                HttpWebServer.ResponseError(ctx, "Invalid history id");
                return;
            }
            int schemaVersion = Program.History.GetSchemaVersion(hid);
            if (schemaVersion == 0) {
                HttpWebServer.ResponseError(ctx, "Unsupported schema version");
                return;
            }

            bool valid = FireSystemM.ValidateRule(schemaVersion, ruleArguments[0],
                ruleArguments[1], ruleArguments[2], ruleArguments[3]);

            ctx.Response.AddHeader("Content-type", "text/plain");
            // The body is "True" or "False", from bool.ToString().
            HttpWebServer.ResponseString(ctx, valid.ToString(), true);
        }

        /// <summary>
        /// Recursively puts each element's child elements into the order the name tree gives, then
        /// restores the order recorded in data-n attributes among those children, removing the
        /// attributes.
        /// </summary>
        private static void ValidateOrder(XmlElement element, NameTreeEntry validationTree)
        {
            // when there is a recursion error in the schema ( custom_rule )
            // there can be dead ends down the body of the xsd, so we need
            // to check for this case or we get exceptions ...
            if (validationTree == null) { return; }

            var xmlNodes = element.ChildNodes.OfType<XmlElement>().ToArray();

            // GetOrder yields one index per child name, in document order; only non-negative
            // indices are kept below.
            var ord = validationTree.GetOrder(from e in xmlNodes select e.Name);

            if (ord.SequenceOrdered() == false)
            {
                // Pairs each child with its index and sorts by it; OrderBy is stable, so children
                // b, a, b with indices 1, 0, 1 become a, b, b. Children with a negative index are
                // filtered out, so after the remove and re-append they are no longer in the
                // document.
                var r = from x in ord.Zip(xmlNodes, (i, e) => new { index = i, element = e })
                        where x.index >= 0
                        orderby x.index
                        select x.element;

                foreach (var i in xmlNodes)
                    element.RemoveChild(i);

                foreach (var i in r)
                    element.AppendChild(i);
            }

            // Re-read because the reordering changed the child list.
            xmlNodes = element.ChildNodes.OfType<XmlElement>().ToArray();

            // validate those subnodes now
            foreach (var xn in xmlNodes)
                ValidateOrder(xn, validationTree.Value(xn.Name));

            // Children carrying data-n are checked against a running counter; those that match
            // keep their slot, the rest are moved into the empty slots in data-n order.
            if (xmlNodes.Any())
            {
                // Counts data-n children seen so far; a mismatch also adds xmlNodes.Length, so
                // later values below that length no longer match and are displaced too.
                int recNodes = 0;

                XmlElement[] recElements = new XmlElement[xmlNodes.Length];
                List<Tuple<XmlElement, int>> displaced = new List<Tuple<XmlElement, int>>();

                for (int i = 0; i < xmlNodes.Length; i++)
                {
                    XmlAttribute recNodesAttr = xmlNodes[i].Attributes["data-n"];

                    if (recNodesAttr == null)
                    {
                        recElements[i] = xmlNodes[i];
                    }
                    else
                    {
                        int recNodesOfNode = Convert.ToInt32(recNodesAttr.Value);

                        xmlNodes[i].Attributes.Remove(recNodesAttr);

                        // With three children holding data-n 0, 2, 1: the first matches 0 and
                        // stays in slot 0; the second compares 2 with 1, is displaced and the
                        // counter becomes 2 + 3 = 5; the third compares 1 with 5 and is displaced.
                        if (recNodesOfNode == recNodes++)
                        {
                            recElements[i] = xmlNodes[i];
                        }
                        else
                        {
                            displaced.Add(new Tuple<XmlElement, int>(xmlNodes[i], recNodesOfNode));

                            recNodes += xmlNodes.Length;
                        }
                    }
                }

                if (displaced.Any())
                {
                    // Empty slots are filled from displaced elements sorted by data-n, so in that
                    // example slot 1 gets the data-n 1 element and slot 2 the data-n 2 one.
                    var ordered = displaced.OrderBy(k => k.Item2).GetEnumerator();

                    for (int i = 0; i < recElements.Length; i++)
                        if (recElements[i] == null)
                        {
                            ordered.MoveNext();

                            recElements[i] = ordered.Current.Item1;
                        }

                    // All child nodes are removed, not only elements, and only the elements in
                    // recElements are appended back.
                    while (element.HasChildNodes)
                        element.RemoveChild(element.FirstChild);

                    foreach (var i in recElements)
                        element.AppendChild(i);
                }
            }
        }

        /// <summary>
        /// Returns true when no errors were collected; errors come either from the fire system's
        /// own validator or from XSD validation against the schema context, depending on the
        /// ValidationProvider setting.
        /// </summary>
        private static bool Validate(XmlDocument xml, SchemaContext schemaContext,
            out IEnumerable<string> errors)
        {
            IList<string> validationErrors = new List<string>();

            if (Program.Settings.ValidationProvider == ValidationProviders.System)
            {
                Program.FireSystem.Validate(xml, validationErrors);
            }
            else
            {
                xml.Schemas.Add(schemaContext.Schema);

                // With a handler supplied, XmlDocument.Validate reports problems to it instead of
                // throwing; only XmlSchemaValidationException events are recorded.
                xml.Validate((o, e) =>
                {
                    var ex = e.Exception as System.Xml.Schema.XmlSchemaValidationException;

                    if (ex == null)
                        return;

                    XmlNode n = ex.SourceObject as XmlNode;
                    XmlElement p = null;

                    // Walks up from the failing node to the nearest element; if none is reached,
                    // an empty XPath is recorded.
                    while (n != null && p == null)
                    {
                        XmlElement p2 = n as XmlElement;
                        if (p2 != null)
                            p = p2;
                        else
                            n = n.ParentNode;
                    }

                    // Each error adds two entries, XPath then message, which the Validate command
                    // joins line by line.
                    validationErrors.Add((p != null) ? GetXPath(p) : string.Empty);
                    validationErrors.Add(e.Message);
                });
            }

            errors = validationErrors;

            return (validationErrors.Count == 0);
        }

        /// <summary>
        /// Builds a path recursively from the root: the third zone under zones under root gives
        /// "root/zones[1]/zone[3]". The root's parent is the document, so it has no index and no
        /// leading slash.
        /// </summary>
        private static string GetXPath(XmlElement element)
        {
            StringBuilder xpath = new StringBuilder(element.Name);

            // if parentnode is a sequence node then we need to index the child
            // within that element of the same name to properly generate the xpath
            if (element.ParentNode != null && element.ParentNode.NodeType == XmlNodeType.Element)
            {
                XmlElement parentEl = element.ParentNode as XmlElement;
                // SelectNodes with the bare name returns the same-named child elements in document
                // order, so n + 1 is the element's 1-based position among them.
                XmlNodeList parentChildNodes = parentEl.SelectNodes(element.Name);

                for (int n = 0; n < parentChildNodes.Count; n++)
                {
                    if (object.ReferenceEquals(parentChildNodes[n], element))
                    {
                        xpath.Append($"[{n + 1}]");
                        break;
                    }
                }

                return $"{GetXPath(parentEl)}/{xpath}";
            }

            return xpath.ToString();
        }
    }
}
