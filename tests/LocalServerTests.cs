/*
 * Tests for LocalServer, checked against the raw HTTP text that Home.Ask returns. Each test builds
 * a fresh server over a new Vault after Home.Use(), and puts a ten-byte 42.ogg into the offline
 * folder under Home.Dir. The saved-track tests request server.UrlFor(42), optionally with a method
 * and a byte range. The streamed-track tests start an Origin site and set StreamUrl, so the server
 * fetches each id's audio from that site and relays it.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace ZalneTia.Tests {
    public class LocalServerTests {
        readonly LocalServer server;

        public LocalServerTests() {
            Home.Use();
            server = new LocalServer(new Vault());
            string offline = Path.Combine(Home.Dir, "ZALNETIA", "offline");
            Directory.CreateDirectory(offline);
            // Ten known bytes let the range tests check both the exact slice and the total length
            // of 10.
            File.WriteAllText(Path.Combine(offline, "42.ogg"), "0123456789");
        }

        [Fact]
        public void ServesASavedTrackWhole() {
            string r = Home.Ask(server.UrlFor(42));
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", r);
            Assert.Contains("Content-Type: audio/ogg\r\n", r);
            Assert.EndsWith("\r\n\r\n0123456789", r);
        }

        [Fact]
        public void SavedTrackRules() {
            string url = server.UrlFor(42);
            // The range 2-5 is inclusive at both ends, so it returns the four bytes at offsets 2
            // to 5, "2345".
            string r = Home.Ask(url, "GET", "2-5");
            Assert.StartsWith("HTTP/1.1 206 Partial Content\r\n", r);
            Assert.Contains("Content-Range: bytes 2-5/10\r\n", r);
            Assert.EndsWith("\r\n\r\n2345", r);
            // A suffix range "-3" asks for the last three bytes of the ten, "789".
            Assert.EndsWith("\r\n\r\n789", Home.Ask(url, "GET", "-3"));
            r = Home.Ask(url, "GET", "10-");
            Assert.StartsWith("HTTP/1.1 416 ", r);
            Assert.Contains("Content-Range: bytes */10\r\n", r);

            Assert.StartsWith("HTTP/1.1 404 ", Home.Ask(url.Replace(url.Split('/')[3], new string('0', 32))));
            Assert.StartsWith("HTTP/1.1 404 ", Home.Ask(server.UrlFor(43)));
            Assert.StartsWith("HTTP/1.1 405 ", Home.Ask(url, "POST"));
            // Once Allowed returns false, the URL that just served the file gets 404.
            server.Allowed = () => false;
            Assert.StartsWith("HTTP/1.1 404 ", Home.Ask(url));
        }

        [Fact]
        public void RelaysAStreamedTrack() {
            using (var site = new Origin(c => Origin.Send(c, Encoding.ASCII.GetBytes("abcdefghij")))) {
                server.StreamUrl = id => site.Url + "audio/" + id + ".ogg";
                string r = Home.Ask(server.StreamFor(7, server.StreamUrl(7)));
                Assert.StartsWith("HTTP/1.1 200 OK\r\n", r);
                Assert.Contains("Content-Type: audio/ogg\r\n", r);
                Assert.EndsWith("\r\n\r\nabcdefghij", r);
            }
        }

        [Fact]
        public void StreamedTrackRules() {
            using (var site = new Origin(c => {
                if (c.Request.Url.AbsolutePath == "/gone.mp3") { c.Response.StatusCode = 410; } else { Origin.Send(c, Encoding.ASCII.GetBytes("abcdefghij")); }
            })) {
                // Only ids 1 and 2 map to an origin URL; every other id maps to null.
                server.StreamUrl = id => id == 1 ? site.Url + "a.mp3" : id == 2 ? site.Url + "gone.mp3" : null;
                string r = Home.Ask(server.StreamFor(1, site.Url + "a.mp3"), "GET", "2-5");
                // The client's range reaches the origin as the header value "bytes=2-5".
                Assert.Equal("bytes=2-5", site.LastRange);
                Assert.StartsWith("HTTP/1.1 206 Partial Content\r\n", r);
                Assert.Contains("Content-Range: bytes 2-5/10\r\n", r);
                Assert.EndsWith("\r\n\r\ncdef", r);
                // The origin's 410 for gone.mp3 is passed through unchanged.
                Assert.StartsWith("HTTP/1.1 410 ", Home.Ask(server.StreamFor(2, site.Url + "gone.mp3")));
                // Id 3 has no StreamUrl, so the answer is 404 even though a URL was given to
                // StreamFor.
                Assert.StartsWith("HTTP/1.1 404 ", Home.Ask(server.StreamFor(3, site.Url + "none.mp3")));
            }
        }
    }
}
