using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The update tests share one download folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalneTia.Tests {
    static class Home {
        /// <summary>Points LocalApplicationData (Mono reads XDG_DATA_HOME) at a temporary folder, once a run.</summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "zalnetia-tests-" + Guid.NewGuid().ToString("N"));
        static Home() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir); }
        public static void Use() { }

        /// <summary>One HTTP exchange on a new connection; the reply is read to its end, as Latin-1 text.</summary>
        public static string Ask(string url, string method = "GET", string range = null) {
            var u = new Uri(url);
            using (var c = new TcpClient("127.0.0.1", u.Port))
            using (var s = c.GetStream()) {
                byte[] q = Encoding.ASCII.GetBytes(method + " " + u.PathAndQuery + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + (range != null ? "Range: bytes=" + range + "\r\n" : "") + "\r\n");
                s.Write(q, 0, q.Length);
                var m = new MemoryStream();
                s.CopyTo(m);
                return Encoding.GetEncoding(28591).GetString(m.ToArray());
            }
        }
    }

    /// <summary>An origin site on 127.0.0.1 for the tests: each request goes to the handler.</summary>
    sealed class Origin : IDisposable {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public string LastRange;

        public Origin(Action<HttpListenerContext> handle) {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(delegate () {
                while (true) {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    LastRange = c.Request.Headers["Range"];
                    try { handle(c); } catch { }
                    try { c.Response.Close(); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Sends the body with the given status, or the part a "bytes=a-" or "bytes=a-b" Range asks for as a 206.</summary>
        public static void Send(HttpListenerContext c, byte[] body, int status = 200, bool ranges = true) {
            long start = 0, end = body.Length - 1;
            string r = c.Request.Headers["Range"];
            if (ranges && r != null) {
                string[] p = r.Replace("bytes=", "").Split('-');
                start = long.Parse(p[0]);
                if (p[1] != "") { end = long.Parse(p[1]); }
                status = 206;
                c.Response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + body.Length);
            }
            c.Response.StatusCode = status;
            c.Response.ContentType = "audio/ogg";
            c.Response.ContentLength64 = end - start + 1;
            c.Response.OutputStream.Write(body, (int)start, (int)(end - start + 1));
        }

        public void Dispose() { listener.Close(); }
    }
}
