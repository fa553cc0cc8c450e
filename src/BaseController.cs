/*
 * Sends the HTTP response for a listener request. It takes a page name from the request URL, and
 * WritePage serves that file from disk if it exists. Otherwise it looks for an embedded resource
 * whose name is built from the file name and extension, and if neither is found it sets 404.
 * WriteString and WriteBuffer append bytes to the output stream and add their size to the content
 * length. Static helpers send a 400 error and split one multipart part into header fields and its
 * body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Drawing;
using System.Collections.Generic;

namespace MideDex.UniConfig
{
    internal class BaseController
    {
        /// <summary>
        /// Request and response shared by every writer on this instance.
        /// </summary>
        protected HttpListenerContext m_Context;

        public BaseController(HttpListenerContext ctx)
        {
            m_Context = ctx;
            HasResponse = true;
        }

        ~BaseController() { }

        public string Page {
            get { return UriPage(m_Context); }
        }

        public void WritePage()
        {
            string page = Program.MapPath(Page);
            bool exist = File.Exists(page);
            // The resource key replaces dashes and joins the name and extension with an
            // underscore, so "my-page.css" looks up "my_page_css".
            string name = Path.GetFileNameWithoutExtension(page).Replace("-", "_");
            string ext = Path.GetExtension(page).Replace(".", string.Empty);
            object res = Properties.Resources.ResourceManager.GetObject(name + "_" + ext);
            string mimeType = MimeMapping.GetMimeMapping(page);

            // The content type is set before any branch, so 404 responses carry it too.
            m_Context.Response.ContentType = mimeType + "; charset=utf-8";

            if (exist) {
                using (FileStream file = File.OpenRead(page)) {
                    m_Context.Response.ContentLength64 += file.Length;
                    // The buffer size is at least 1 because Stream.CopyTo rejects a zero buffer
                    // size, which an empty file would otherwise give.
                    file.CopyTo(m_Context.Response.OutputStream, Math.Max((int)file.Length, 1));
                }
            }
            else if (res != null) {
                // A string resource is sent as UTF-8 and a Bitmap is converted to bytes. Any other
                // resource type gives 404.
                if (res is byte[] bytes)
                    WriteBuffer(bytes);
                else if (res is string s)
                    WriteString(s);
                else if (res is Bitmap bitmap)
                    WriteBuffer(new ImageConverter().ConvertTo(bitmap, typeof(byte[])) as byte[]);
                else
                    m_Context.Response.StatusCode = 404;
            }
            else
                m_Context.Response.StatusCode = 404;
        }

        public void WriteString(string s)
        {
            WriteBuffer(Encoding.UTF8.GetBytes(s));
        }
        public void WriteBuffer(byte[] buffer)
        {
            try {
                m_Context.Response.ContentLength64 += buffer.Length;
                m_Context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            }
            catch (Exception) {
                // A failed write is ignored.
            }
        }

        public static void ResponseError(HttpListenerContext ctx, string errorMessage)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(errorMessage);
            // The status is set before the body is written, because HttpListener sends the headers
            // on the first write to the output stream.
            ctx.Response.StatusCode = 400;
            ctx.Response.StatusDescription = "Error";
            ctx.Response.ContentLength64 += buffer.Length;
            ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
            Console.WriteLine(errorMessage);
        }

        public static Dictionary<string, string> ParseMultipartFormData(string data)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            StringReader reader = new StringReader(data);
            string boundary = reader.ReadLine();

            // Read headers
            while (reader.Peek() != -1) {
                string line = reader.ReadLine();
                if (line.Length == 0)
                    break;

                string[] headerParts = line.Split(new char[] { ';' });
                foreach (string headerPart in headerParts) {
                    // With a header line such as Content-Disposition: form-data; name="f", each
                    // piece is split on ':' or '='. That gives Content-Disposition=form-data and
                    // name=f with quotes trimmed. A piece of three parts is rejoined with ':', and
                    // pieces of one part or four or more are dropped.
                    string[] keyValue = headerPart.Split(new char[] { ':', '=' });
                    if (keyValue.Length == 2)
                        headers[keyValue[0].Trim(new char[] { ' ', '"', '\'' })] = keyValue[1].Trim(new char[] { ' ', '"', '\'' });
                    if (keyValue.Length == 3)
                        headers[keyValue[0].Trim(new char[] { ' ', '"', '\'' })] = (keyValue[1] + ":" + keyValue[2]).Trim(new char[] { ' ', '"', '\'' });
                }
            }

            // Read the actual data
            string body = reader.ReadToEnd();
            // The first line of the data is taken as the boundary, and the body is cut where that
            // text next appears; without a second boundary the whole body is kept.
            int lastIndex = boundary == null ? -1 : body.IndexOf(boundary);
            body = (lastIndex < 0 ? body : body.Substring(0, lastIndex)).Trim();

            // The body is stored under "data", which overwrites any header of that name.
            headers["data"] = body;
            return headers;
        }

        public static string UriPage(HttpListenerContext ctx)
        {
            string page = "start.html";
            // For "/app/index.html" the segments are "/", "app/" and "index.html", so the page is
            // "index.html". For "/app/" only two segments exist and the default is used.
            if (ctx.Request.Url.Segments.Length > 2)
                page = ctx.Request.Url.Segments[2];
            return page;
        }

        /// <summary>
        /// The constructor sets this to true.
        /// </summary>
        public bool HasResponse { get; set; }

    }
}
