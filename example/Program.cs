using System;

namespace ZalneTia.Example {
    /// <summary>
    /// The caller's part of LocalServer: saved tracks come from the Vault, streamed ones from the site's
    /// audio folder. Prints both addresses of each track id given, then serves them until Enter is pressed.
    /// </summary>
    static class Program {
        static void Main(string[] args) {
            string site = (Environment.GetEnvironmentVariable("ZALNETIA_SITE") ?? "https://music-site.example").TrimEnd('/');
            var server = new LocalServer(new Vault());
            server.StreamUrl = id => site + "/audio/" + id + ".mp3";
            foreach (string a in args) {
                int id = int.Parse(a);
                Console.WriteLine("track " + id + " saved:    " + server.UrlFor(id));
                Console.WriteLine("track " + id + " streamed: " + server.StreamFor(id, server.StreamUrl(id)));
            }
            Console.WriteLine("Serving on 127.0.0.1. Press Enter to stop.");
            Console.ReadLine();
        }
    }
}
