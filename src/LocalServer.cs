using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZalneTia {
    /// <summary>
    /// Loopback-only HTTP server for the player. Binds to 127.0.0.1 on a random
    /// port so any machine on the network is refused, and every address carries a random secret.
    /// Saved tracks are read from the vault; streamed tracks are relayed from the site. Allowed is checked on each request for a saved track.
    /// </summary>
    public class LocalServer {
        Vault vault;
        TcpListener listener;
        string secret;
        /// <summary>Returning true permits playing a saved track right now - it is checked for each request.</summary>
        public Func<bool> Allowed = delegate { return true; };
        /// <summary>Resolves a networked track's ID to a fresh, server-approved audio URL.</summary>
        public Func<int,string> StreamUrl = delegate { return null; };

        public LocalServer(Vault v) {
            vault = v;
            // Sixteen random bytes become a 32-character lowercase hex secret. Serve compares path
            // segments to it exactly and case-sensitively, so addresses must be built only by
            // UrlFor and StreamFor.
            byte[] b = new byte[16];
            using (var r = RandomNumberGenerator.Create()) { r.GetBytes(b); }
            secret = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
            // Port 0 lets Windows pick a free port. The real port is read back from LocalEndpoint
            // whenever an address is built.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A background thread, so the accept loop does not keep the process alive once the
            // player exits.
            var t = new Thread(Loop) { IsBackground = true, Name = "TT offline server" };
            t.Start();
        }

        public string UrlFor(int id) {
            OfflineItem it = vault.Item(id);
            // A track missing from the vault still gets an address ending in mp3. Serve then
            // answers it with 404.
            string ext = it != null ? it.ext : "mp3";
            // mpeg and mpg are named mp3 so the extension matches what Mime maps. An example
            // address is "/<secret>/42.mp3", which splits into 3 path parts.
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" + secret + "/" + id + "." + (ext == "mpeg" || ext == "mpg" ? "mp3" : ext);
        }
        /// <summary>Gives a local address for a STREAM (network) track, which this server relays from the site.</summary>
        public string StreamFor(int id, string audioUrl) {
            string ext = Path.GetExtension(new Uri(audioUrl).AbsolutePath).TrimStart('.').ToLowerInvariant();
            // An address with no extension is treated as mp3.
            if (ext == "" || ext == "mpeg" || ext == "mpg") { ext = "mp3"; }
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" + secret + "/s/" + id + "." + ext;
        }
        /// <summary>Fetches the tracks audio file (or part of it) from the website and writes it back to the player. This is what streams a network file through the local server.</summary>
        void Relay(NetworkStream net, int id, string method, string[] lines) {
            string audioUrl = StreamUrl(id);
            if (audioUrl == null) { Reply(net, "404 Not Found", null, 0); return; }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(audioUrl);
            req.Method = method;
            req.UserAgent = "ZALNETIA Player/1.0 (Windows)";
            req.Timeout = 20000;
            req.ReadWriteTimeout = 30000;
            req.AllowAutoRedirect = true;
            req.AutomaticDecompression = DecompressionMethods.None;
            string range = lines.FirstOrDefault(delegate (string l) { return l.StartsWith("Range:", StringComparison.OrdinalIgnoreCase); });
            if (range != null) {
                // Only the first range is forwarded. "bytes=500-" becomes AddRange(500), and
                // "bytes=-300" becomes AddRange(-300), which asks for the last 300 bytes.
                string rngv = range.Substring(6).Trim().Replace("bytes=", "").Split(',')[0];
                var rngp = rngv.Split('-');
                long rs, re;
                if (long.TryParse(rngp[0], out rs)) {
                    if (rngp.Length > 1 && long.TryParse(rngp[1], out re)) { req.AddRange(rs, re); }
                    else { req.AddRange(rs); }
                } else if (rngp.Length > 1 && long.TryParse(rngp[1], out re)) { req.AddRange(-re); }
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException wex) {
                // Disposing the error response frees its connection for later relays.
                using (var fail = wex.Response as HttpWebResponse) {
                    // An error status from the site is passed through with its own status line and
                    // an empty body. No response at all gives 502.
                    Reply(net, fail != null ? ((int)fail.StatusCode) + " " + fail.StatusDescription : "502 Bad Gateway", null, 0);
                }
                return;
            }
            using (resp) {
                string ext = Path.GetExtension(new Uri(audioUrl).AbsolutePath).TrimStart('.').ToLowerInvariant();
                string mime = resp.ContentType;
                // The site's content type is kept only if it is an audio type. Otherwise it is
                // derived from the address's extension.
                if (string.IsNullOrEmpty(mime) || !mime.StartsWith("audio/")) { mime = Mime(ext == "mpeg" || ext == "mpg" ? "mp3" : ext); }
                string extra = "Content-Type: " + mime + "\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\n";
                string cr = resp.Headers["Content-Range"];
                if (!string.IsNullOrEmpty(cr)) { extra += "Content-Range: " + cr + "\r\n"; }
                int code = (int)resp.StatusCode;
                // Any success other than 206 is reported as 200. ContentLength is -1 when the site
                // sends none, so Reply leaves out Content-Length and the closed connection marks
                // the end.
                Reply(net, code == 206 ? "206 Partial Content" : "200 OK", extra, resp.ContentLength);
                if (method == "HEAD") { return; }
                using (var src = resp.GetResponseStream()) { src.CopyTo(net, 65536); }
            }
        }

        void Loop() {
            while (true) {
                TcpClient c;
                // AcceptTcpClient throws once the listener stops, and that ends the loop.
                try { c = listener.AcceptTcpClient(); } catch { break; }
                // Each connection runs on a pool thread so a long stream never blocks other
                // requests.
                ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
            }
        }
        static string Mime(string ext) {
            if (ext == "m4a" || ext == "mp4" || ext == "aac") { return "audio/mp4"; }
            if (ext == "wav") { return "audio/wav"; }
            if (ext == "ogg") { return "audio/ogg"; }
            if (ext == "flac") { return "audio/flac"; }
            return "audio/mpeg";
        }
        void Serve(TcpClient c) {
            using (c)
            using (NetworkStream net = c.GetStream()) {
                try {
                    // A client that sends nothing for 10 seconds is dropped.
                    net.ReadTimeout = 10000;
                    string head = ReadHead(net);
                    if (head == null) { return; }
                    string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    string[] req = lines[0].Split(' ');
                    if (req.Length < 2 || (req[0] != "GET" && req[0] != "HEAD")) { Reply(net, "405 Method Not Allowed", null, 0); return; }
                    string[] p = req[1].Split('/');
                    // Two kinds of request come through here: a track playing from the website (which is fetched and relayed) and a copy already saved on this computer.
                    int sid;
                    // "/<secret>/s/<id>.<ext>" splits into 4 parts, and the first part is empty.
                    if (p.Length == 4 && p[1] == secret && p[2] == "s" && int.TryParse(Path.GetFileNameWithoutExtension(p[3]), out sid)) {
                        Relay(net, sid, req[0], lines);
                        return;
                    }
                    int id;
                    // Every failed check gives the same 404. Allowed is asked last, only once the
                    // track is known to be in the vault.
                    if (p.Length != 3 || p[1] != secret || !int.TryParse(Path.GetFileNameWithoutExtension(p[2]), out id) || !vault.Has(id) || !Allowed()) {
                        Reply(net, "404 Not Found", null, 0);
                        return;
                    }
                    using (Stream f = vault.Open(id)) {
                        long len = f.Length, start = 0, end = len - 1;
                        bool partial = false;
                        string range = lines.FirstOrDefault(delegate (string l) { return l.StartsWith("Range:", StringComparison.OrdinalIgnoreCase); });
                        if (range != null) {
                            // Some players ask for more than one range at a time, eg "bytes=0-99,200-299". We only handle one, so use the first and ignore the rest.
                            string rng = range.Substring(6).Trim().Replace("bytes=", "").Split(',')[0];
                            var rp = rng.Split('-');
                            long rs, re;
                            // For a suffix range on a 2000-byte file, "bytes=-500" gives
                            // 1500..1999. Math.Max keeps a suffix longer than the file at byte 0.
                            if (rp[0] == "" && long.TryParse(rp[1], out re)) { start = Math.Max(0, len - re); }
                            else if (long.TryParse(rp[0], out rs)) {
                                start = rs;
                                // The end is clamped to the last byte. "bytes=100-" on 2000 bytes
                                // gives 100..1999, a count of 1900.
                                if (rp.Length > 1 && long.TryParse(rp[1], out re)) { end = Math.Min(re, len - 1); }
                            }
                            if (start >= len) { Reply(net, "416 Range Not Satisfiable", "Content-Range: bytes */" + len + "\r\n", 0); return; }
                            partial = true;
                        }
                        long count = end - start + 1;
                        string ext = vault.Item(id).ext;
                        string h = "Content-Type: " + Mime(ext) + "\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\n" +
                            (partial ? "Content-Range: bytes " + start + "-" + end + "/" + len + "\r\n" : "");
                        Reply(net, partial ? "206 Partial Content" : "200 OK", h, count);
                        if (req[0] == "HEAD") { return; }
                        f.Position = start;
                        var buf = new byte[65536];
                        while (count > 0) {
                            // Never reads past the requested range. It stops early if the file
                            // turns out shorter than expected.
                            int n = f.Read(buf, 0, (int)Math.Min(buf.Length, count));
                            if (n <= 0) { break; }
                            net.Write(buf, 0, n);
                            count -= n;
                        }
                    }
                } catch { /* player closed the connection mid-stream */ }
            }
        }

        /// <summary>
        /// Reads one byte at a time so nothing after the blank line is consumed. It gives null
        /// after 8192 characters without "\r\n\r\n" or on a closed connection.
        /// </summary>
        static string ReadHead(NetworkStream net) {
            var sb = new StringBuilder();
            var one = new byte[1];
            while (sb.Length < 8192) {
                if (net.Read(one, 0, 1) <= 0) { return null; }
                sb.Append((char)one[0]);
                if (sb.Length >= 4 && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n") { return sb.ToString(); }
            }
            return null;
        }
        /// <summary>
        /// A negative length leaves out Content-Length. Every reply closes the connection, so each
        /// connection serves exactly one request.
        /// </summary>
        static void Reply(NetworkStream net, string status, string headers, long length) {
            byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + (headers ?? "") +
                (length >= 0 ? "Content-Length: " + length + "\r\n" : "") + "Connection: close\r\n\r\n");
            net.Write(h, 0, h.Length);
        }
    }
}
