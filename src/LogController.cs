/*
 * Handles log requests: a SaveAs command reads the log from a FireSystem1MC system and sends it as
 * log.txt, and any other command falls back to HttpWebServer.ResponseResource.
 */
using System;
using System.Net;

namespace MideDex.UniConfig
{
    static class LogController
    {
        public static void ProcessRequest(HttpListenerContext ctx)
        {
            Commands command;

            if (!Enum.TryParse(ctx.Request.Headers["Command-name"], out command))
                command = Commands.None;

            if (command == Commands.SaveAs)
            {
                string lang = ctx.Request.Headers["Language"];

                FireSystem1MC fs = Program.FireSystem as FireSystem1MC;
                byte[] log;
                // A Language value of "_" is passed as an empty string; other values are passed
                // unchanged.
                if (fs != null && fs.SaveLOG(lang == "_" ? string.Empty : lang, out log))
                {
                    HttpWebServer.ResponseDownload(ctx, log, "log.txt");
                }
                else
                {
                    HttpWebServer.ResponseError(ctx, "Failed to save the log");
                }
                return;
            }

            HttpWebServer.ResponseResource(ctx);
        }
    }
}
