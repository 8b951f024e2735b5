/*
 * Tests for the updater: reading the site's JSON, deciding whether a version is newer, resolving
 * the download URL, downloading through a ".part" file with resume and SHA-256 checking, the
 * update dialog, the --install run and CleanUp. The constructor derives an UpdateInfo from the
 * 26-byte Player body, so its size and hash match exactly what a correct download yields. It also
 * empties the download directory, so files from earlier tests can't affect resuming or cleanup.
 * Origin serves the local HTTP responses and records the last Range header it received.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ZalneTia.Tests {
    public class UpdaterTests {
        /// <summary>
        /// The body is 26 bytes long; the resume test splits it at byte 10.
        /// </summary>
        static readonly byte[] Player = Encoding.ASCII.GetBytes("the new player, 0123456789");
        readonly UpdateInfo info;
        readonly string file, dir;

        public UpdaterTests() {
            Home.Use();
            using (var h = SHA256.Create()) {
                // BitConverter gives dash-separated hex pairs such as "AB-CD"; removing the dashes
                // leaves the 64 uppercase hex characters stored in sha256.
                info = new UpdateInfo { version = "1.3.0", url = "downloads/p.exe", sha256 = BitConverter.ToString(h.ComputeHash(Player)).Replace("-", ""), size = Player.Length, notes = new List<string> { "Faster" } };
            }
            file = Updater.FileFor(info);
            dir = Path.GetDirectoryName(file);
            foreach (string f in Directory.GetFiles(dir)) { File.Delete(f); }
        }

        static Origin Serving(byte[] body) { return new Origin(c => Origin.Send(c, body)); }

        /// <summary>
        /// The progress callback ignores every report, and CancellationToken.None means the
        /// download is never cancelled.
        /// </summary>
        void Download(Origin site) { Updater.Download(info, new Uri(site.Url + "p.exe"), delegate { }, CancellationToken.None); }

        [Fact]
        public async Task ChecksTheSiteForANewerPlayer() {
            // Only /downloads/player.json returns the JSON, and its relative url "downloads/p.exe"
            // must resolve against site.Url.
            string json = "{\"version\":\"1.3.0\",\"url\":\"downloads/p.exe\",\"sha256\":\"" + info.sha256 + "\",\"size\":26,\"notes\":[\"Faster\"]}";
            using (var site = new Origin(c => Origin.Send(c, c.Request.Url.AbsolutePath == "/downloads/player.json" ? Encoding.UTF8.GetBytes(json) : new byte[0], 200, false))) {
                UpdateInfo u = await Updater.Check(site.Url);
                Assert.True(Updater.IsNewer(u));
                Assert.Equal(site.Url + "downloads/p.exe", Updater.DownloadUrl(u, site.Url).ToString());
                Assert.Equal(new[] { "Faster" }, u.notes);
            }
        }

        [Fact]
        public async Task CheckRules() {
            // The handler reads json through its closure, so each assignment below changes what
            // the next Check receives.
            string json = null;
            using (var site = new Origin(c => Origin.Send(c, Encoding.UTF8.GetBytes(json), 200, false))) {
                // With a sha256 of only three characters, Check returns null instead of an
                // UpdateInfo.
                json = "{\"version\":\"1.3.0\",\"url\":\"p.exe\",\"sha256\":\"abc\"}";
                Assert.Null(await Updater.Check(site.Url));
                // A version equal to AppVersion does not count as newer.
                json = "{\"version\":\"" + Updater.AppVersion + "\",\"url\":\"p.exe\",\"sha256\":\"" + info.sha256 + "\"}";
                Assert.False(Updater.IsNewer(await Updater.Check(site.Url)));
            }
            // An absolute http URL on another host than the site gives null. An http URL under an
            // https site also gives null. An https URL is accepted even when its host differs.
            info.url = "http://localhost/p.exe";
            Assert.Null(Updater.DownloadUrl(info, "http://127.0.0.1"));
            info.url = "http://127.0.0.1/p.exe";
            Assert.Null(Updater.DownloadUrl(info, "https://127.0.0.1"));
            info.url = "https://localhost/p.exe";
            Assert.NotNull(Updater.DownloadUrl(info, "http://127.0.0.1"));
        }

        [Fact]
        public void DownloadsAndVerifies() {
            using (var site = Serving(Player)) { Download(site); }
            Assert.Equal(Player, File.ReadAllBytes(file));
            // A completed download leaves no ".part" file behind.
            Assert.False(File.Exists(file + ".part"));
        }

        [Fact]
        public void DownloadResumesRestartsAndFinishesAPart() {
            using (var site = Serving(Player)) {
                // Ten bytes already saved make the download ask for "bytes=10-" and then append
                // the remaining 16 bytes.
                File.WriteAllBytes(file + ".part", Player.Take(10).ToArray());
                Download(site);
                Assert.Equal("bytes=10-", site.LastRange);
                Assert.Equal(Player, File.ReadAllBytes(file));
            }
            File.Delete(file);
            // Four bytes of junk sit in the part. The finished file still equals Player, so the
            // junk is not kept.
            File.WriteAllText(file + ".part", "junk");
            using (var site = new Origin(c => Origin.Send(c, Player, 200, false))) { Download(site); }
            Assert.Equal(Player, File.ReadAllBytes(file));

            File.Delete(file);
            // The part already holds all 26 bytes, so the request for "bytes=26-" gets a 416. The
            // file still completes and equals Player.
            File.WriteAllBytes(file + ".part", Player);
            using (var site = new Origin(c => { if (c.Request.Headers["Range"] != null) { c.Response.StatusCode = 416; } else { Origin.Send(c, Player); } })) {
                Download(site);
                Assert.Equal("bytes=26-", site.LastRange);
            }
            Assert.Equal(Player, File.ReadAllBytes(file));
        }

        [Fact]
        public void DownloadRefusals() {
            // This body has the same length as Player but different bytes, so the hash check fails
            // and no file is left in the directory.
            using (var site = Serving(Encoding.ASCII.GetBytes("a damaged player, 01234567"))) {
                Assert.Throws<InvalidDataException>(() => Download(site));
            }
            Assert.Empty(Directory.GetFiles(dir));
            using (var site = new Origin(c => c.Response.StatusCode = 404)) {
                Assert.Contains("isn't on the site", Assert.Throws<Exception>(() => Download(site)).Message);
            }
            // Declaring size 5 while the site sends 26 bytes makes the download fail with a
            // message containing "bigger".
            info.size = 5;
            using (var site = Serving(Player)) {
                Assert.Contains("bigger", Assert.Throws<InvalidDataException>(() => Download(site)).Message);
            }
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void DialogDownloadsByItselfAndOffersInstall() {
            string offered = null;
            bool installing = false;
            using (var site = Serving(Player)) {
                // The form runs its own message loop on an STA thread. A 100 ms timer waits for
                // the first button to read INSTALL AND RESTART, clicks it, and closes the form
                // after 30 seconds if that never happens.
                var t = new Thread(delegate () {
                    var form = new UpdateForm(info, new Uri(site.Url + "p.exe"));
                    form.InstallNow += delegate { installing = true; form.Close(); };
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    DateTime until = DateTime.Now.AddSeconds(30);
                    timer.Tick += delegate {
                        Button main = form.Controls.OfType<Button>().First();
                        if (main.Text == "INSTALL AND RESTART") { timer.Stop(); offered = main.Text; main.PerformClick(); }
                        else if (DateTime.Now > until) { form.Close(); }
                    };
                    form.Shown += delegate { timer.Start(); };
                    Application.Run(form);
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                // Join allows 60 seconds, twice the form's own 30-second limit.
                Assert.True(t.Join(60000));
            }
            Assert.Equal("INSTALL AND RESTART", offered);
            Assert.True(installing);
            Assert.Equal(Player, File.ReadAllBytes(file));
        }

        [Fact]
        public void InstallCopiesItselfOverTheTargetAndRestartsIt() {
            // exe is the assembly that holds Updater. It is run under mono with --install and a
            // target file that starts with different contents.
            string exe = typeof(Updater).Assembly.Location, target = Path.Combine(Home.Dir, "player.exe");
            File.WriteAllText(target, "the old player");
            string older = Path.Combine(dir, "ZALNETIA Player 1.0.0.exe");
            File.WriteAllText(older, "");
            // Binding to port 0 picks a free port, and stopping the listener leaves nothing
            // listening there for ZALNETIA_SITE.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // gone has already exited before its id is passed as --pid.
            Process gone = Process.Start("true");
            gone.WaitForExit();
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" --install \"" + target + "\" --pid " + gone.Id) { UseShellExecute = false };
            start.EnvironmentVariables["ZALNETIA_SITE"] = "http://127.0.0.1:" + port;
            Assert.True(Process.Start(start).WaitForExit(60000));
            // The target must end up byte-for-byte equal to the running assembly.
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(target));
            // The restarted player's CleanUp removes the older download.
            for (int i = 0; i < 300 && File.Exists(older); i++) { Thread.Sleep(100); }
            // The loop waits up to 300 polls of 100 ms, 30 seconds in all.
            Assert.False(File.Exists(older));
        }

        [Fact]
        public void CleanUpKeepsOnlyNewerDownloads() {
            string[] names = { "ZALNETIA Player 1.0.0.exe", "ZALNETIA Player " + Updater.AppVersion + ".exe.part", "ZALNETIA Player 9.0.0.exe", "ZALNETIA Player 9.0.0.exe.part", "notes.txt" };
            foreach (string n in names) { File.WriteAllText(Path.Combine(dir, n), ""); }
            Updater.CleanUp();
            // Only the 9.0.0 files survive. The 1.0.0 exe, the current version's ".part" and
            // notes.txt are all removed.
            Assert.Equal(names.Skip(2).Take(2), Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        }
    }
}
