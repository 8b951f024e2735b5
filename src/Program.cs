using System;
using System.Windows.Forms;

namespace ZalneTia {
    static class Program {
        /// <summary>
        /// With "--install &lt;target&gt; --pid &lt;id&gt; [--elevated]", as Updater.Install starts it, this copy
        /// installs itself over the target. Otherwise it offers a newer player from the site, if there is one.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            int i = Array.IndexOf(args, "--install"), p = Array.IndexOf(args, "--pid"), pid = 0;
            if (i >= 0 && i + 1 < args.Length) {
                if (p >= 0 && p + 1 < args.Length) { int.TryParse(args[p + 1], out pid); }
                Updater.RunInstall(args[i + 1], pid, Array.IndexOf(args, "--elevated") >= 0);
                return;
            }
            // The site's address is a setting, so a restarted player keeps the same one.
            string site = Environment.GetEnvironmentVariable("ZALNETIA_SITE") ?? "https://music-site.example";
            Updater.CleanUp();
            UpdateInfo info;
            // An unreachable site or a file of the wrong shape ends the start quietly.
            try { info = Updater.Check(site).Result; } catch { return; }
            Uri url = Updater.IsNewer(info) ? Updater.DownloadUrl(info, site) : null;
            if (url == null) { return; }
            var form = new UpdateForm(info, url);
            form.InstallNow += delegate {
                string error;
                // RunInstall waits for this process to end before it replaces the file.
                if (Updater.Install(info, out error)) { form.Close(); }
                else { MessageBox.Show(error, "ZALNETIA Player", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            Application.Run(form);
        }
    }
}
