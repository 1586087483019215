/*
 * Bridges HttpListener to ASP.NET. A background thread accepts each request on the loopback
 * address, and a pool thread wraps it in a ListenerWorkerRequest that HttpRuntime.ProcessRequest
 * runs through the pipeline. The worker request copies the whole body into memory first and hands
 * it to ASP.NET as a preloaded body. It buffers everything ASP.NET writes and sends it with an
 * exact Content-Length in EndOfRequest. Stop closes the listener, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace KSDataSync.Sys
{
    /// <summary>
    /// The HTTP front of the site: an HttpListener on 127.0.0.1 at the "HttpPort" setting whose
    /// requests ASP.NET runs (HttpRuntime.ProcessRequest), so the handlers registered in
    /// Web.config answer devices and clouds.
    /// </summary>
    public static class HttpFront
    {
        private static HttpListener listener;

        public static void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + (ConfigurationManager.AppSettings["HttpPort"] ?? "18000") + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        // Each request runs on a pool thread, so a slow handler does not hold up
                        // GetContext. Exceptions from GetContext, such as the one Close causes,
                        // are swallowed, and the loop then re-checks IsListening.
                        ThreadPool.QueueUserWorkItem(_ => HttpRuntime.ProcessRequest(new ListenerWorkerRequest(ctx)));
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public static void Stop()
        {
            if (listener != null) listener.Close();
        }
    }

    /// <summary>One HttpListener request as ASP.NET sees it: verb, path, query, headers and body.</summary>
    public class ListenerWorkerRequest : SimpleWorkerRequest
    {
        private readonly HttpListenerContext ctx;
        private readonly byte[] body;
        private readonly MemoryStream output = new MemoryStream();

        /// <summary>
        /// The base class gets the path without its leading slash, the query without "?", and a
        /// null writer, since output is captured through SendResponseFromMemory instead.
        /// </summary>
        public ListenerWorkerRequest(HttpListenerContext ctx)
            : base(ctx.Request.Url.AbsolutePath.TrimStart('/'), ctx.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            this.ctx = ctx;
            using (MemoryStream ms = new MemoryStream())
            {
                // The body is read completely here, so ReadEntityBody can report 0: ASP.NET takes
                // the whole entity from GetPreloadedEntityBody.
                ctx.Request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
        }

        public override string GetHttpVerbName() { return ctx.Request.HttpMethod; }
        public override string GetRemoteAddress() { return ctx.Request.RemoteEndPoint.Address.ToString(); }
        public override int GetRemotePort() { return ctx.Request.RemoteEndPoint.Port; }
        public override string GetKnownRequestHeader(int index) { return ctx.Request.Headers[GetKnownRequestHeaderName(index)]; }

        public override string GetUnknownRequestHeader(string name) { return ctx.Request.Headers[name]; }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> headers = new List<string[]>();
            foreach (string name in ctx.Request.Headers.AllKeys)
            {
                // Headers ASP.NET knows by index are left out, because GetKnownRequestHeader
                // already serves them.
                if (GetKnownRequestHeaderIndex(name) < 0) headers.Add(new[] { name, ctx.Request.Headers[name] });
            }
            return headers.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return body; }
        public override int GetPreloadedEntityBodyLength() { return body.Length; }
        public override int GetTotalEntityBodyLength() { return body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription) { ctx.Response.StatusCode = statusCode; }

        public override void SendKnownResponseHeader(int index, string value)
        {
            string name = GetKnownResponseHeaderName(index);
            // HttpListener sets these headers itself from ContentLength64 and Close, so ASP.NET's
            // values are dropped; Content-Type is routed to the ContentType property.
            if (name == "Content-Length" || name == "Transfer-Encoding" || name == "Connection") return;
            if (name == "Content-Type") ctx.Response.ContentType = value; else ctx.Response.Headers[name] = value;
        }

        public override void SendUnknownResponseHeader(string name, string value) { ctx.Response.Headers[name] = value; }
        public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }
        public override void FlushResponse(bool finalFlush) { }

        public override void EndOfRequest()
        {
            try
            {
                // The buffered length becomes Content-Length; for example, a 57-byte JSON reply is
                // sent with Content-Length 57. Errors while writing are swallowed.
                ctx.Response.ContentLength64 = output.Length;
                output.WriteTo(ctx.Response.OutputStream);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }
    }
}
