using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZalneTia {
    /// <summary>The update information the site publishes for the player.</summary>
    public class UpdateInfo {
        public string version, url, sha256, released;
        public long size;
        public List<string> notes;
        public string page;
    }

    /// <summary>Checks the site for a newer ZALNETIA Player and installs it.</summary>
    public static class Updater {
        /// <summary>
        /// Must parse as a Version. IsNewer and CleanUp compare the site's versions against it.
        /// </summary>
        public const string AppVersion = "1.2.0";
        public static string UserAgent { get { return "ZALNETIA Player/" + AppVersion + " (Windows)"; } }
        public static Version Current { get { return new Version(AppVersion); } }

        static string Dir {
            get {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETIA", "update");
                // Created on every read so callers can write into it straight away.
                Directory.CreateDirectory(d);
                return d;
            }
        }
        /// <summary>Where a downloaded player is kept - one file per version.</summary>
        public static string FileFor(UpdateInfo u) {
            // new Version normalises the text, so "1.3.0" gives "ZALNETIA Player 1.3.0.exe".
            // CleanUp strips exactly this prefix and suffix to recover the version.
            return Path.Combine(Dir, "ZALNETIA Player " + new Version(u.version) + ".exe");
        }

        /// <summary>Reads the site's update file. Returns null if it isn't the shape we expect.</summary>
        public static Task<UpdateInfo> Check(string server) {
            return Task.Run(delegate {
                using (var wc = new WebClient { Encoding = Encoding.UTF8 }) {
                    wc.Headers["User-Agent"] = UserAgent;
                    // Never read a cached copy, so the check is always live.
                    wc.Headers["Cache-Control"] = "no-cache";
                    // The tick count makes each address unique, so no cache along the way can
                    // answer with an old file.
                    UpdateInfo u = new JavaScriptSerializer().Deserialize<UpdateInfo>(wc.DownloadString(server.TrimEnd('/') + "/downloads/player.json?_=" + DateTime.Now.Ticks));
                    Version parsed;
                    // A SHA-256 digest in hex is 64 characters. Only the length is checked here,
                    // and Verify does the comparison.
                    if (u == null || !Version.TryParse(u.version ?? "", out parsed) || string.IsNullOrEmpty(u.url) || (u.sha256 ?? "").Length != 64) { return null; }
                    if (u.notes == null) { u.notes = new List<string>(); }
                    return u;
                }
            });
        }

        public static bool IsNewer(UpdateInfo u) {
            Version v;
            // The version must be strictly greater, so the same version is never offered.
            return u != null && Version.TryParse(u.version, out v) && v > Current;
        }
        /// <summary>The file's address as a full link. Only https, or plain http on the site's own host, is accepted.</summary>
        public static Uri DownloadUrl(UpdateInfo u, string server) {
            Uri baseUri = new Uri(server.TrimEnd('/') + "/");
            Uri url;
            if (!Uri.TryCreate(baseUri, u.url, out url)) { return null; }
            if (url.Scheme == Uri.UriSchemeHttps) { return url; }
            // Plain http is accepted only when the server itself is http and on the same host.
            if (url.Scheme == Uri.UriSchemeHttp && baseUri.Scheme == Uri.UriSchemeHttp && url.Host == baseUri.Host) { return url; }
            return null;
        }

        /// <summary>Downloads the update, resuming on a bad connection, and checks its unique stamp before it is ever allowed to be installed.</summary>
        public static void Download(UpdateInfo u, Uri url, Action<long,long> progress, CancellationToken stop) {
            string file = FileFor(u), part = file + ".part";
            if (File.Exists(file) && Verify(file, u.sha256)) {
                long have = new FileInfo(file).Length;
                progress(have, have);
                return;
            }
            // Removes downloads for other versions. StartsWith keeps both this version's file and
            // its ".part".
            foreach (string f in Directory.GetFiles(Dir)) {
                if (!f.StartsWith(file, StringComparison.OrdinalIgnoreCase)) {
                    try { File.Delete(f); } catch { }
                }
            }
            // attempt only grows on ordinary failures. A 416 that discards the part retries
            // without using one up.
            for (int attempt = 0; ; ) {
                stop.ThrowIfCancellationRequested();
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                HttpWebRequest req = null;
                try {
                    req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = UserAgent;
                    req.Timeout = 20000;
                    req.ReadWriteTimeout = 20000;
                    // Never read a cached copy, so the download is always live.
                    req.Headers["Cache-Control"] = "no-cache";
                    if (have > 0) { req.AddRange(have); }
                    // Cancelling aborts the request, so a blocked GetResponse or Read returns at
                    // once.
                    using (stop.Register(delegate {
                        try { req.Abort(); } catch { }
                    }))
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                        bool resuming = resp.StatusCode == HttpStatusCode.PartialContent;
                        if (!resuming) { have = 0; }   // the server sent the whole thing again, so restart the file too
                        // Having 3,000,000 bytes and a 206 of 2,000,000 gives a total of
                        // 5,000,000. With no length given, the published size is used.
                        long total = resp.ContentLength > 0 ? (resuming ? have + resp.ContentLength : resp.ContentLength) : u.size;
                        using (Stream src = resp.GetResponseStream())
                        using (FileStream f = new FileStream(part, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None)) {
                            var buf = new byte[65536];
                            progress(have, total);
                            int n;
                            while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                                f.Write(buf, 0, n);
                                have += n;
                                progress(have, total);
                                // Growing past the published size is treated as fatal. The catch
                                // deletes the part and rethrows without retrying.
                                if (u.size > 0 && have > u.size) { throw new InvalidDataException("The download is bigger than it should be."); }
                            }
                        }
                    }
                    break;
                } catch (Exception ex) {
                    // An abort caused by cancelling surfaces as a WebException, so it is reported
                    // as cancellation instead.
                    if (stop.IsCancellationRequested) { throw new OperationCanceledException(stop); }
                    WebException we = ex as WebException;
                    HttpWebResponse r = we != null ? we.Response as HttpWebResponse : null;
                    HttpStatusCode status = r != null ? r.StatusCode : 0;
                    if (r != null) { r.Close(); }   // frees its connection for the next attempt
                    if (status == HttpStatusCode.RequestedRangeNotSatisfiable) {
                        // The part we have is already the whole update (finished earlier but wasn't installed yet) - or it was corrupted somewhere along the way.
                        if (Verify(part, u.sha256)) { break; }
                        File.Delete(part);
                        continue;
                    }
                    if (ex is InvalidDataException) { try { File.Delete(part); } catch { } throw; }
                    if (status == HttpStatusCode.NotFound) {
                        // This version has been replaced since the list was read - tell the user instead of retrying a result that can never arrive.
                        throw new Exception("The update isn't on the site any more. Try again later.");
                    }
                    // Four attempts in all, with waits of 1.5, 3 and 4.5 seconds. The wait ends
                    // early when cancelled.
                    if (++attempt >= 4) { throw new Exception("The download keeps failing. Check your internet and try again."); }
                    if (stop.WaitHandle.WaitOne(1500 * attempt)) { throw new OperationCanceledException(stop); }
                }
            }
            // The final name is given only to a file whose hash matched.
            if (!Verify(part, u.sha256)) {
                try { File.Delete(part); } catch { }
                throw new InvalidDataException("The download was damaged, so it wasn't installed. Try again.");
            }
            if (File.Exists(file)) { File.Delete(file); }
            File.Move(part, file);
        }

        public static bool Verify(string file, string sha256) {
            try {
                using (FileStream fs = File.OpenRead(file))
                using (SHA256 h = SHA256.Create()) {
                    return string.Equals(BitConverter.ToString(h.ComputeHash(fs)).Replace("-", ""), sha256, StringComparison.OrdinalIgnoreCase);
                }
            } catch { return false; }
        }

        /// <summary>Starts the downloaded copy as the installer. Returns false - with a message - if there is nothing to install or permission is refused.</summary>
        public static bool Install(UpdateInfo u, out string error) {
            error = null;
            string file = FileFor(u), target = Application.ExecutablePath;
            // Checked again here because the file may have changed since it was downloaded.
            if (!File.Exists(file) || !Verify(file, u.sha256)) { error = "The update file is missing or damaged. Download it again."; return false; }
            bool admin = !CanWrite(Path.GetDirectoryName(target));
            // The new copy gets the target path, this process's id and the elevation flag.
            // RunInstall receives these.
            Process p = new Process { StartInfo = new ProcessStartInfo(file, "--install \"" + target + "\" --pid " + Process.GetCurrentProcess().Id + (admin ? " --elevated" : "")) { UseShellExecute = true } };
            if (admin) { p.StartInfo.Verb = "runas"; }   // a protected folder needs permission to rewrite
            try {
                p.Start();
                return true;
            } catch (System.ComponentModel.Win32Exception) {
                error = admin ? "Windows needs your permission to update the player in this folder. Try again and click Yes." : "Windows didn't start the update.";
                return false;
            }
        }
        /// <summary>Whether the folder the player sits in can be written to.</summary>
        static bool CanWrite(string dir) {
            try {
                // A random name so the probe never meets an existing file.
                string probe = Path.Combine(dir, ".tt-update-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            } catch { return false; }
        }

        /// <summary>The downloaded copy rewrites the player it lives next to, then starts the player again.</summary>
        public static void RunInstall(string target, int pid, bool elevated) {
            // Waits up to 20 seconds for the old player to exit. A process that is already gone
            // throws, and that is ignored.
            try { if (pid > 0) { Process.GetProcessById(pid).WaitForExit(20000); } } catch { }
            string self = Application.ExecutablePath;
            string backup = target + ".old";
            Exception last = null;
            // Up to 40 tries 250 ms apart, about 10 seconds in all.
            for (int tries = 0; tries < 40; tries++) {
                try {
                    if (File.Exists(backup)) { File.Delete(backup); }
                    // The old copy is set aside first so it can be put back if the copy fails.
                    if (File.Exists(target)) { File.Move(target, backup); }
                    File.Copy(self, target, true);
                    try { File.Delete(backup); } catch { }   // gone or not, the new player is in place
                    last = null;
                    break;
                } catch (Exception ex) {
                    last = ex;
                    // Puts the old player back whenever the new one did not land.
                    try { if (!File.Exists(target) && File.Exists(backup)) { File.Move(backup, target); } } catch { }
                    Thread.Sleep(250);
                }
            }
            // Reached only after all 40 tries failed. The player is restarted below either way.
            if (last != null) {
                MessageBox.Show("The ZALNETIA Player update couldn't be installed:\n" + last.Message + "\n\nYou can download the newest player from music-site.example/desktop.php.", "ZALNETIA Player", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            try {
                if (elevated) {
                    // Started by the installer's permission prompt, so this runs with maximum rights - opening the player that way would leave it stuck like that.
                    Process.Start("explorer.exe", "\"" + target + "\"");
                } else {
                    Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                }
            } catch { }
        }

        /// <summary>Tidies up after an update - the old copy left beside the player, and any installer files for the same, an older or an unrecognised version.</summary>
        public static void CleanUp() {
            // The ".old" that RunInstall could not delete.
            try { string o = Application.ExecutablePath + ".old"; if (File.Exists(o)) { File.Delete(o); } } catch { }
            try {
                foreach (string f in Directory.GetFiles(Dir)) {
                    // "ZALNETIA Player 1.3.0.exe.part" gives "1.3.0". Anything unparsable, or not
                    // newer than this player, is deleted.
                    string v = Path.GetFileName(f).Replace(".part", "").Replace("ZALNETIA Player ", "").Replace(".exe", "");
                    Version fv;
                    if (!Version.TryParse(v, out fv) || fv <= Current) { try { File.Delete(f); } catch { } }
                }
            } catch { }
        }

        /// <summary>
        /// 500 bytes gives "1 KB", with 1 KB as the minimum, and 1,572,864 bytes gives "1.5 MB".
        /// </summary>
        public static string Size(long b) { return b < 1048576 ? Math.Max(1, (int)Math.Round(b/1024.0)) + " KB" : (b/1048576.0).ToString("0.0") + " MB"; }

        /// <summary>The ZALNETIA icon. Read from the copy built into the program; falls back to the program file's own icon.</summary>
        public static Icon AppIcon(int size) {
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")) {
                    if (s != null) { return new Icon(s, size, size); }
                }
            } catch { }
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { return null; }
        }

        /// <summary>The ZALNETIA logo. Null if it can't be read, which the caller copes with.</summary>
        public static Image AppImage() {
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.png")) {
                    // Copied into its own MemoryStream because Image.FromStream needs the stream
                    // for the image's lifetime, while s is disposed here.
                    if (s != null) { return Image.FromStream(new MemoryStream(ReadAll(s))); }
                }
            } catch { }
            return null;
        }
        static byte[] ReadAll(Stream s) {
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }
    }
}
