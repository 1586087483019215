// Base of the HTTP stand-ins in stubs/: an HttpListener on 127.0.0.1 that hands each request
// to the stand-in and writes its answer.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Peers
{
    public abstract class HttpStub : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly int Port;

        protected HttpStub(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        /// <summary>The headers of the request being answered.</summary>
        protected NameValueCollection Headers { get; private set; }

        /// <summary>Answers one request: status code, content type and body.</summary>
        protected abstract void Answer(string method, string path, NameValueCollection query, string body, out int status, out string contentType, out byte[] response);

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    Headers = ctx.Request.Headers;
                    Answer(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, ctx.Request.QueryString, body,
                        out int status, out string contentType, out byte[] response);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = contentType;
                    ctx.Response.ContentLength64 = response.Length;
                    ctx.Response.OutputStream.Write(response, 0, response.Length);
                }
                catch (Exception ex)
                {
                    try
                    {
                        ctx.Response.StatusCode = 500;
                        byte[] b = Encoding.UTF8.GetBytes(ex.Message);
                        ctx.Response.OutputStream.Write(b, 0, b.Length);
                    }
                    catch (ObjectDisposedException) { continue; } // the listener has answered it already (411 to a POST without Content-Length)
                }
                ctx.Response.Close();
            }
        }

        protected static byte[] Utf8(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
