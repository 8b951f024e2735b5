using System;
using System.IO;
using System.Linq;

namespace ZalneTia {
    /// <summary>A track saved for offline play.</summary>
    public class OfflineItem {
        /// <summary>The file's extension, lower case, without the dot: mp3, m4a, ogg, flac, wav, mpeg...</summary>
        public string ext;
    }

    /// <summary>The player's saved (offline) tracks: one folder, one file a track named "&lt;id&gt;.&lt;ext&gt;".</summary>
    public class Vault {
        static string Dir {
            get {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETIA", "offline");
                // Created on every read, as Updater's own folder is.
                Directory.CreateDirectory(d);
                return d;
            }
        }
        static string FileOf(int id) {
            return Directory.GetFiles(Dir, id + ".*").FirstOrDefault();
        }

        public bool Has(int id) { return FileOf(id) != null; }
        /// <summary>The saved track, or null when it is not saved.</summary>
        public OfflineItem Item(int id) {
            string f = FileOf(id);
            return f == null ? null : new OfflineItem { ext = Path.GetExtension(f).TrimStart('.').ToLowerInvariant() };
        }
        /// <summary>The saved track as a readable, seekable stream.</summary>
        public Stream Open(int id) { return File.OpenRead(FileOf(id)); }
    }
}
