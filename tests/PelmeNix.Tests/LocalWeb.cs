/*
 * Serves test pages over HTTP on the loopback address: a background thread takes each request,
 * counts it by path in Hits, and answers from Pages or with 404. Put can be called while serving,
 * since both maps are concurrent. Dispose closes the listener, which ends the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelmeNix.Tests
{
    /// <summary>
    /// A listener on 127.0.0.1 that answers each path with what the test put there, and counts the
    /// requests. A path with nothing on it answers 404.
    /// </summary>
    internal sealed class LocalWeb : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Each value is a function, so a body is built for each request; Put stores fixed text as
        /// UTF-8.
        /// </summary>
        public readonly ConcurrentDictionary<string, Func<byte[]>> Pages = new ConcurrentDictionary<string, Func<byte[]>>();
        public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();

        public LocalWeb()
        {
            // HttpListener prefixes must end with a slash, which BaseUrl keeps.
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        public void Put(string path, string text)
        {
            Pages[path] = () => Encoding.UTF8.GetBytes(text);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port; stopping the probe frees it for the
            // caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, which is how this loop
                // returns.
                try { context = _listener.GetContext(); } catch { return; }
                string path = context.Request.Url.AbsolutePath;
                // Every request is counted, including those answered with 404, keyed by path
                // without its query.
                Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
                // Disposing the response closes it and sends it to the client.
                using (var response = context.Response)
                {
                    if (Pages.TryGetValue(path, out var page))
                    {
                        byte[] body = page();
                        response.ContentLength64 = body.Length;
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
