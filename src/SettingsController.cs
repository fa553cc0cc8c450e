/*
 * Serves the settings page. A GET carrying query values updates the shared settings, which are
 * written to disk only when the program exits; the handler then redirects to a local return-to
 * page or serves the requested resource.
 */
using System;
using System.Net;

namespace MideDex.UniConfig
{
    static class SettingsController
    {
        public static void ProcessRequest(HttpListenerContext ctx)
        {
            // update options if there is a request
            if (ctx.Request.HttpMethod == "GET")
            {
                var queryString = ctx.Request.QueryString;
                if (queryString.Count > 0)
                {
                    Program.Settings.FromFormData(queryString);

                    // return to where we were at if we were give a parameter passed
                    var returnTo = queryString["return-to"];
                    Uri target;
                    if(!string.IsNullOrEmpty(returnTo) && TryResolveLocalTarget(returnTo, ctx.Request.Url, out target))
                    {
                        ctx.Response.Redirect(target.AbsoluteUri);
                        return;
                    }
                }
            }
            HttpWebServer.ResponseResource(ctx);
        }

        /// <summary>
        /// Resolves return-to against the request URL, so /index.html becomes a page on the same
        /// server. The target is accepted only when its scheme, host and port match the request's,
        /// so an absolute address on another host is refused.
        /// </summary>
        private static bool TryResolveLocalTarget(string returnTo, Uri requestUrl, out Uri target)
        {
            if (requestUrl == null || !Uri.TryCreate(requestUrl, returnTo, out target))
            {
                target = null;
                return false;
            }
            return Uri.Compare(target, requestUrl, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

    }
}
