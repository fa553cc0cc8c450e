/*
 * Serves the browser interface over an HttpListener bound to localhost under the /UniConfig/
 * prefix. AttemptStart tries the configured port and then random ones. Start binds the listener
 * and starts a background loop that hands each request context to a new thread running
 * DispatchRequest. DispatchRequest routes on the path segment after the prefix and closes the
 * output stream afterwards. Requests go to page controllers, JavaScript payloads built from
 * History, Settings and schema contexts, one-time downloads kept in Attachments, or embedded
 * resources and files. uriCache holds SHA-1 ETags, seeded from the embedded resources and extended
 * for generated payloads, which ProbeCache checks to answer 304.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Threading;
using System.Web;

namespace MideDex.UniConfig
{
    class HttpWebServer
    {
        public static readonly int DefaultPort = 8080;
        /// <summary>
        /// Start rejects any Port outside MinPort to MaxPort, both ends included; AttemptStart
        /// draws its random ports from the same bounds.
        /// </summary>
        public static readonly int MinPort = 1024;
        public static readonly int MaxPort = 65535;
        public string Url { get; private set; } = string.Empty;
        public int Port { get; set; } = DefaultPort;

        /// <summary>
        /// Ports tried so far, exposed as AttemptedPorts. The constructor seeds it with the initial
        /// Port. Start adds a port only after it passes the range check, so Start never records an
        /// out-of-range port.
        /// </summary>
        readonly HashSet<int> TestedPorts = new HashSet<int>();
        /// <summary>
        /// Content waiting to be fetched, keyed by the random id that ResponseDownload sends to the
        /// client; the download case removes an entry once it has served it.
        /// </summary>
        readonly Dictionary<int, byte[]> Attachments = new Dictionary<int, byte[]>();
        /// <summary>
        /// Null while stopped. Start refuses to run while it is set, and Stop clears it so that
        /// Start can be called again.
        /// </summary>
        HttpListener Listener = null;
        const string StartHTML = "start.html";

        /// <summary>
        /// Maps a resource name or payload key to a lowercase hex SHA-1 ETag. It is seeded once
        /// from GetResourceCache when the class is initialized and grows through AddCache. Keys are
        /// never replaced, so each key keeps its first hash. It is a concurrent dictionary because
        /// every request runs on its own thread.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> uriCache = new ConcurrentDictionary<string, string>(GetResourceCache());

        public HttpWebServer()
        {
            TestedPorts.Add(Port);
        }

        ~HttpWebServer()
        {
            Stop();
        }

        public bool AttemptStart(int maxAttempts = 10)
        {
            // The first try uses the current Port, and later tries use random ports. With the
            // default of 10, that is the configured port plus up to 9 random ones. The do-while
            // makes at least one try even when maxAttempts is zero or less. Port is left at the
            // last port tried, also on failure.
            if (IsRunning) return true;
            int port = Port;
            int attempts = 0;
            Console.WriteLine("Starting up");
            do
            {
                Console.WriteLine("Attempt {0}: port {1}", attempts, port);
                Port = port;
                if (Start())
                {
                    Console.WriteLine("Success");
                    return true;
                }

                port = Program.GenRandomInt(MinPort, MaxPort);
                attempts++;
            } while (attempts < maxAttempts);

            return false;
        }

        public bool Start()
        {
            // A leftover listener object blocks a new start even if it no longer listens; Stop
            // sets it to null.
            if (Listener != null)
            {
                Console.WriteLine("Trying to start the HTTP Listener before while still running");
                return false;
            }

            if ( Port < MinPort || Port > MaxPort)
            {
                Console.WriteLine($"Invalid port {Port}. The port shall be between {MinPort} and {MaxPort}");
                return false;
            }

            TestedPorts.Add(Port);

            // HttpListener prefixes must end with a slash. Under this prefix a request path splits
            // into the segments "/", "UniConfig/" and the resource name, which is why UriFile
            // reads segment 2.
            string url = $"http://localhost:{Port}/UniConfig/";
            try
            {
                Listener = new HttpListener();
                Listener.Prefixes.Add(url);
                Console.WriteLine("Starting HTTP Listener using prefixes: {0}", url);
                Listener.Start();
            }
            // A busy port gives HttpListenerException on Windows and SocketException under Mono.
            catch(Exception e) when (e is HttpListenerException || e is System.Net.Sockets.SocketException)
            {
                Console.WriteLine("HTTP Listener exception: {0}", e.Message);
                Listener = null;
                return false;
            }

            Console.WriteLine("HTTP Listener was started");
            
            // Url is set only once the listener is running, so LaunchBrowser does nothing before a
            // successful start.
            Url = url;

            Console.WriteLine("Starting listening thread...");
            // A background thread, so that the program ends when Main returns without Stop.
            var thread = new Thread(RunProc)
            {
                Name = "ws_runproc",
                IsBackground = true,
            };
            thread.Start();

            return true;
        }

        public void Stop()
        {
            // Stopping the listener makes the GetContext call blocked in RunProc throw, which ends
            // the accept loop. The field is cleared even when the listener was not listening.
            if (Listener != null && Listener.IsListening)
            {
                Console.WriteLine("Server is stopping...");
                Listener.Stop();
                Listener.Close();
            }
            Listener = null;
        }

        public void LaunchBrowser()
        {
            if (!string.IsNullOrEmpty(Url) && Uri.IsWellFormedUriString(Url, UriKind.Absolute))
            {
                // Mono's shell execute does not hand a URL on to xdg-open, so it is called directly.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    System.Diagnostics.Process.Start("xdg-open", Url);
                else
                    System.Diagnostics.Process.Start(Url);
            }
        }

        public IEnumerable<int> AttemptedPorts => TestedPorts;

        private bool IsRunning => Listener != null && Listener.IsListening;

        /// <summary>
        /// Random keys can collide, and then Attachments.Add throws. The dictionary is used from
        /// several request threads, so it is locked for each use.
        /// </summary>
        private int SetAttachment(byte[] content)
        {
            int attachIndex = Program.GenRandomInt(0,Int32.MaxValue);
            lock (Attachments) Attachments.Add(attachIndex, content);
            return attachIndex;
        }

        private void RunProc()
        {
            Console.WriteLine("Server is running...");

            try
            {
                // The condition is rechecked after every accepted request. GetContext blocks until
                // a request arrives, and each context is handed to its own thread. Those threads
                // are not marked background, so a request still being served keeps the process
                // alive.
                while (Listener != null && Listener.IsListening)
                {
                    try
                    {
                        new Thread(DispatchRequest)
                        {
                            Name = "ws_response",
                        }.Start(Listener.GetContext());
                    }
                    catch(HttpListenerException e)
                    {
                        switch (e.ErrorCode)
                        {
                            case 64: // ERROR_NETNAME_DELETED, "The specified network name is no longer available", 
                                     // cancelled request
                                Console.WriteLine(e.Message);
                                break;
                            case 995: // ERROR_OPERATION_ABORTED, "The I/O operation has been aborted because of either a thread exit or an application request"
                                Console.WriteLine("Server has stopped");
                                return;
                            // Any other error code is rethrown to the outer catch, which logs it
                            // and ends the accept loop.
                            default:
                                throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Stopping server due to:\n" + e.Message);
            }
        }

        void DispatchRequest(object o)
        {
            // The context arrives from RunProc through Thread.Start, whose parameter is typed
            // object.
            var ctx = o as HttpListenerContext;

            var resource = UriFile(ctx.Request.Url);
            Console.WriteLine("Requested resource: " + resource);
            // Each case writes a body, sets a status, or breaks without writing. A branch that
            // writes nothing leaves the client an empty response with the default status 200 once
            // the stream is closed at the end.
            switch (resource)
            {
                case StartHTML:
                    StartController.ProcessRequest(ctx);
                    break;
                case "client.html":
                    ClientController.ProcessRequest(ctx);
                    break;
                case "settings.html":
                    SettingsController.ProcessRequest(ctx);
                    break;
                case "log.html":
                    LogController.ProcessRequest(ctx);
                    break;
                case "history.json":
                    ctx.Response.AddHeader("Content-type", "text/javascript");
                    ctx.Response.AddHeader("Cache-Control", "no-cache");
                    // Built in memory from History for the current fire system, not read from a
                    // history.json file on disk, because this name is matched before the default
                    // branch that serves files.
                    ResponseBuffer(ctx, ToJSVar("recent", Program.History.ToJson(Program.FireSystem.Id)));
                    break;
                case "settings.json":
                    ctx.Response.AddHeader("Content-type", "text/javascript");
                    ctx.Response.AddHeader("Cache-Control", "no-cache");
                    ResponseBuffer(ctx, ToJSVar("settings", Program.Settings.ToJson()));
                    break;
                case "model.json":
                    {
                        // The id comes from the referring page's query string, not this request's
                        // own. A request with no Referer has no id.
                        if (!int.TryParse(RefererQuery(ctx)["id"], out var id)) break;
                        // The document is read from disk on every request, so the response
                        // reflects the last saved XML.
                        var doc = Program.History.GetDocument(id);
                        if (doc == null) break;
                        // DataUI.DecodeDataUI is applied to this freshly loaded copy before
                        // conversion; nothing is written back to the stored file here.
                        DataUI.DecodeDataUI(doc.DocumentElement);

                        ctx.Response.AddHeader("Content-type", "text/javascript");
                        ctx.Response.AddHeader("Cache-Control", "no-cache");
                        // SerializeXmlNode of the root element keeps the root's name as the
                        // top-level property of the JSON object.
                        ResponseBuffer(ctx, ToJSVar("model", JsonConvert.SerializeXmlNode(doc.DocumentElement, Formatting.Indented)));
                    }
                    break;
                case "nls_ui.json":
                    {
                        // ProbeCache answers 304 when the client's If-None-Match equals the cached
                        // hash. On the first request there is no hash, so the payload is built and
                        // AddCache stores its hash for later requests.
                        if (ProbeCache(ctx, "nls_ui.json"))
                        {
                            break;
                        }
                        var nls = ToJSVar("NLSUI", Properties.Resources.nls_ui_json);
                        ctx.Response.AddHeader("Content-type", "text/javascript");
                        // The indexer replaces any ETag that ProbeCache already added instead of
                        // adding a second value.
                        ctx.Response.Headers["ETag"] = AddCache("nls_ui.json", nls);
                        ResponseBuffer(ctx, nls);
                    }
                    break;
                case "schema.json":
                case "nls.json":
                case "references.json":
                    {
                        if (!int.TryParse(RefererQuery(ctx)["id"], out var id)) break;
                        // The schema version comes from the history entry of the referring page's
                        // id. An id not in the history gives version 0, and a null context is
                        // reported as an error.
                        var sContext = Program.FireSystem.FindSchemaContext(Program.History.GetSchemaVersion(id));
                        if (sContext == null)
                        {
                            ResponseError(ctx, "Unsupported version");
                            break;
                        }

                        ctx.Response.AddHeader("Content-type", "text/javascript");
                        ctx.Response.AddHeader("Cache-Control", "no-cache");
                        switch (resource)
                        {
                            case "schema.json":
                                ResponseBuffer(ctx, ToJSVar("schema", sContext.SchemaJSON));
                                break;
                            case "references.json":
                                ResponseBuffer(ctx, ToJSVar("references", sContext.ReferencesJSON));
                                break;
                            case "nls.json":
                                ResponseBuffer(ctx, ToJSVar("NLS", sContext.Nls.JSON));
                                break;
                        }
                    }
                    break;
                case "log.json":
                    {
                        // The referring page's file parameter selects the source. "usb" reads the
                        // log from the device. An integer such as 42 serves MapPath("log42.json"),
                        // which gives 404 if missing. Anything else is an error.
                        var file = RefererQuery(ctx)["file"];
                        if(file == "usb")
                        {
                            // The same error is returned when the current fire system is not a
                            // FireSystem1MC or when reading fails.
                            if (Program.FireSystem is FireSystem1MC fs1 && fs1.DownloadLOG(out var logs))
                            {
                                ctx.Response.AddHeader("Content-type", "text/javascript");
                                ctx.Response.AddHeader("Cache-Control", "no-cache");
                                ResponseBuffer(ctx, ToJSVar("logs", FireSystemLog.FromLogs(false, logs)));
                                break;
                            }
                            else
                            {
                                ResponseError(ctx, "Failed to read the log from USB");
                                break;
                            }
                        }
                        if (int.TryParse(file, out var historyId))
                        {
                            ctx.Response.AddHeader("Content-type", "text/javascript");
                            ctx.Response.AddHeader("Cache-Control", "no-cache");
                            ResponseFile(ctx, Program.MapPath($"log{historyId}.json"));
                        }
                        else
                        {
                            ResponseError(ctx, "Missing log id");
                        }
                    }
                    break;
                case "common.js":
                    if (ProbeCache(ctx, "common.js"))
                    {
                        break;
                    }
                    {
                        // The payload combines the product version, the current fire system and a
                        // year pair whose second element is the current local year.
                        var common = new
                        {
                            version = System.Windows.Forms.Application.ProductVersion,
                            system = new { id = Program.FireSystem.Id, displayName = Program.FireSystem.DisplayName },
                            year = new[] { 2016, DateTime.Now.Year }
                        };
                        var commonB = ToJSVar("common", JsonConvert.SerializeObject(common, Formatting.Indented));
                        // Two line breaks separate the const declaration from the appended utility
                        // script.
                        var js = ("\n\n" + Properties.Resources.utils_js).ToBytes();

                        var all = commonB.Concat(js).ToArray();
                        ctx.Response.AddHeader("Content-type", "text/javascript");
                        ctx.Response.Headers["ETag"] = AddCache("common.js", all);
                        ResponseBuffer(ctx, all);
                    }
                    break;
                case "download":
                    {
                        // Unlike the other data requests, the id is read from this request's own
                        // query string, as in download?id=12345.
                        if (!int.TryParse(ctx.Request.QueryString["id"], out var id))
                        {
                            ResponseError(ctx, "Missing download id");
                            break;
                        }
                        byte[] attachment;
                        bool found;
                        lock (Attachments) found = Attachments.TryGetValue(id, out attachment);
                        if (!found)
                        {
                            ResponseError(ctx, "Cannot match download id");
                            break;
                        }
                        ctx.Response.AddHeader("Content-Disposition", "attachment");
                        ResponseBuffer(ctx, attachment);
                        // Removal after the body is written makes each id usable once; a repeated
                        // request gets the mismatch error.
                        lock (Attachments) Attachments.Remove(id);
                    }
                    break;
                default: //otherwise just serve a file
                    ResponseResource(ctx);
                    break;
            }

            // Closing the output stream sends the response. It runs after every branch, including
            // the controllers and the branches that wrote nothing.
            ctx.Response.OutputStream.Close();
        }

        /// <summary>
        /// The referring page's query string; empty for a request without a Referer.
        /// </summary>
        private static System.Collections.Specialized.NameValueCollection RefererQuery(HttpListenerContext ctx)
        {
            return HttpUtility.ParseQueryString(ctx.Request.UrlReferrer?.Query ?? string.Empty);
        }

        private static string UriFile(Uri uri)
        {
            return uri != null && uri.Segments.Length > 2 ? uri.Segments[2] : StartHTML;
        }

        public static byte[] ToJSVar(string varName, string value)
        {
            var jsVar = new StringBuilder(5);
            jsVar.Append("const ");
            jsVar.Append(varName);
            jsVar.Append(" = ");
            jsVar.Append(value);
            jsVar.Append(";");
            return jsVar.ToString().ToBytes();
        }

        public static bool ProbeCache(HttpListenerContext ctx, string url)
        {
            // There are three outcomes. With no stored hash, it returns false and adds nothing. A
            // header equal to the hash sets 304 and returns true, so the caller must write no
            // body. Otherwise the hash goes out as ETag with private caching and the caller sends
            // the full body. The comparison is exact, so a header listing several tags or a weak
            // tag does not match.
            if (!uriCache.TryGetValue(url, out var hash))
            {
                return false;
            }

            var requestHash = ctx.Request.Headers["If-None-Match"];
            if (requestHash != null && requestHash == hash)
            {
                ctx.Response.StatusCode = 304;
                return true;
            }

            ctx.Response.AddHeader("Cache-Control", "private");
            ctx.Response.AddHeader("ETag", hash);
            return false;
        }

        public static void ResponseResource(HttpListenerContext ctx)
        {
            var fileName = UriFile(ctx.Request.Url);
            // The MIME type comes from the file extension, and a charset is appended whatever the
            // type.
            ctx.Response.ContentType = MimeMapping.GetMimeMapping(fileName) + "; charset=utf-8";
            // An embedded resource of the same name is preferred. A file next to the program is
            // read only when no such resource exists, and those files get no ETag.
            var res = Properties.Resources.ResourceManager.GetObject(fileName);
            if (res != null)
            {
                if(ProbeCache(ctx, fileName))
                {
                    return;
                }

                if(res is byte[] buffer)
                {
                    ResponseBuffer(ctx, buffer);
                    return;
                }
                if(res is string s)
                {
                    ResponseBuffer(ctx, s.ToBytes());
                    return;
                }
                if(res is Bitmap bitmap)
                {
                    ResponseBuffer(ctx, new ImageConverter().ConvertTo(bitmap, typeof(byte[])) as byte[]);
                    return;
                }
                
                // A resource of any other type is answered with 404 and no body.
                ctx.Response.StatusCode = 404;
                return;

            }
            else
            {
                ResponseFile(ctx, Program.MapPath(fileName));
            }

        }

        public static void ResponseString(HttpListenerContext ctx, string s, bool compressed = true)
        {
            ResponseBuffer(ctx, s.ToBytes(), compressed);
        }

        public static void ResponseBuffer(HttpListenerContext ctx, byte[] bytes, bool compressed = true)
        {
            if (compressed)
            {
                var acceptEncoding = ctx.Request.Headers["Accept-Encoding"];
                if (acceptEncoding != null && acceptEncoding.Split(',').Contains("gzip"))
                {
                    using (var ms = new MemoryStream())
                    {
                        // leaveOpen keeps the MemoryStream usable after the GZipStream is
                        // disposed, and that disposal is what flushes the compressed data into it.
                        using (var gzip = new GZipStream(ms, CompressionMode.Compress, true))
                        {
                            gzip.Write(bytes, 0, bytes.Length);
                        }
                        // Compression is kept only when it makes the payload smaller. A payload of
                        // a few bytes grows with the gzip header and trailer, so it is sent as is.
                        if (ms.Length < bytes.Length)
                        {
                            bytes = ms.ToArray();
                            ctx.Response.AddHeader("Content-Encoding", "gzip");
                        }
                    }
                }
            }
            // The length is added rather than assigned, so it accumulates when a response is
            // written through more than one call.
            ctx.Response.ContentLength64 += bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public static void ResponseError(HttpListenerContext ctx, string errorMessage)
        {
            // The message is sent uncompressed with status 400 and is also logged.
            ctx.Response.StatusCode = 400;
            ctx.Response.StatusDescription = "Error";
            ResponseString(ctx, errorMessage, false);
            Console.WriteLine(errorMessage);
        }

        public static void ResponseDownload(HttpListenerContext ctx, byte[] content, string defaultFileName = null)
        {
            // Only an id goes out now, in a Content-Download header, either as the bare id or as
            // id>name, e.g. 12345>config.xml. The bytes stay in Attachments until a download
            // request with that id fetches them.
            int attach = Program.WebServer.SetAttachment(content);
            ctx.Response.AddHeader("Content-Download", string.IsNullOrEmpty(defaultFileName) ? attach.ToString() : $"{attach}>{defaultFileName}");
        }

        public static void ResponseFile(HttpListenerContext ctx, string fileName)
        {
            try
            {
                // Any failure to read the file, including a missing one, becomes a 404 with no
                // body.
                ResponseBuffer(ctx, File.ReadAllBytes(fileName));
            }
            catch
            {
                ctx.Response.StatusCode = 404;
            }
        }

        private static Dictionary<string, string> GetResourceCache()
        {
            var cache = new Dictionary<string, string>();
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MideDex.UniConfig.Properties.Resources.resources"))
            {
                using (var r = new ResourceReader(s))
                {
                    using (var alg = SHA1.Create())
                    {
                        foreach (System.Collections.DictionaryEntry kv in r)
                        {
                            if (kv.Key is string key)
                            {
                                // GetResourceData returns each entry's stored serialized form, so
                                // the hash identifies that stored representation rather than the
                                // exact bytes later sent. It changes only when the resource
                                // changes. The key is the resource name, which ProbeCache compares
                                // with the requested file name.
                                r.GetResourceData(key, out var datatype, out var data);
                                cache.Add(key, string.Concat(alg.ComputeHash(data).Select(b => b.ToString("x2"))));
                            }
                        }
                    }
                }
            }
            return cache;
        }

        private static string AddCache(string key, byte[] content)
        {
            // An existing key returns its stored hash without hashing the content, so a key keeps
            // the hash of whatever was stored first.
            if (uriCache.TryGetValue(key, out var v))
            {
                return v;
            }

            using (SHA1 alg = SHA1.Create())
            {
                var hash = string.Concat(alg.ComputeHash(content).Select(b => b.ToString("x2")));
                // Two threads can both miss the cache. The second then gets the first one's hash.
                return uriCache.GetOrAdd(key, hash);
            }
        }
    }
}
