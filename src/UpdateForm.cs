/*
 * Shows an update dialog that starts downloading as soon as it appears, reports size, speed and
 * time left, and lets the user pause, resume, retry or install. The constructor stacks controls
 * top to bottom by moving a shared y offset. Start runs Updater.Download on a worker thread,
 * throttles its progress callback and passes each update to the UI thread through BeginInvoke into
 * ShowProgress. The running and ready flags decide what MainClick does, and closing the form
 * cancels a running download. The nested Bar draws a rounded progress track.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalneTia {
  public class UpdateForm : Form {
    readonly UpdateInfo info;
    readonly Uri url;
    readonly Button main, later;
    readonly Label state;
    readonly Bar bar;
    /// <summary>
    /// A new source is made on each Start, and both MainClick and OnFormClosing cancel the current
    /// one.
    /// </summary>
    CancellationTokenSource cts;
    bool running, ready;
    /// <summary>
    /// A value of -1 means no progress has arrived yet in this run. ShowProgress then records the
    /// first byte count, so bytes already present when a run starts do not inflate the speed.
    /// </summary>
    long runStart = -1;
    DateTime runT0;
    double speed;
    /// <summary>
    /// Raised when the main button is clicked after the download has finished. The form itself only
    /// disables the button and shows "Installing…".
    /// </summary>
    public event Action InstallNow;

    public UpdateForm(UpdateInfo u, Uri downloadUrl) {
      info = u; url = downloadUrl;
      Text = "Update ZALNETIA Player"; FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = true; ShowInTaskbar = true;
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = Ui.Bg; ForeColor = Ui.Text; Font = new Font("Segoe UI", 9.5f);
      TopMost = true; Icon = Updater.AppIcon(32);
      // y is the running top edge that addLabel reads when it is called, so each block must
      // advance y before the next control is added.
      int pad = Ui.S(20), W = Ui.S(440);
      int inner = W - pad * 2, y = pad;
      // Measures wrapped height at a fixed width, so long notes get taller labels instead of being
      // clipped.
      Func<string, Font, int, int> textHeight = (t, f, width) =>
        TextRenderer.MeasureText(t, f, new Size(width, 0), TextFormatFlags.WordBreak).Height;
      Func<string, Font, Color, int, int, Label> addLabel = (t, f, c, x, width) => {
        var l = new Label { Text = t, Font = f, ForeColor = c, Bounds = new Rectangle(x, y, width, textHeight(t, f, width)) };
        Controls.Add(l); return l;
      };
      int iconSize = Ui.S(52);
      Controls.Add(new PictureBox { Image = Updater.AppImage(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(pad, y, iconSize, iconSize) });
      int tx = pad + iconSize + Ui.S(14), tw = W - tx - pad;
      var head = addLabel("ZALNETIA Player " + u.version, new Font("Segoe UI Semibold", 13), Ui.Text, tx, tw);
      y = head.Bottom + Ui.S(2);
      var sub = addLabel("A new version is ready. You have " + Updater.Current + (u.size > 0 ? " · " + Updater.Size(u.size) + " download" : "") + ".", Font, Ui.Muted, tx, tw);
      // The next block starts below whichever is lower, the subtitle or the icon. For example,
      // with pad 20 and iconSize 52, a subtitle ending at 60 still puts y at 72 + 16 = 88.
      y = Math.Max(sub.Bottom, pad + iconSize) + Ui.S(16);

      // Shows at most six non-blank notes and skips the heading when there are none.
      var what = u.notes.Where(n => !string.IsNullOrWhiteSpace(n)).Take(6).ToList();
      if (what.Count > 0) {
        y = addLabel("WHAT'S NEW", new Font("Segoe UI Semibold", 8), Ui.Gold, pad, inner).Bottom + Ui.S(4);
        foreach (var n in what) y = addLabel("•  " + n, Font, Ui.Text, pad, inner).Bottom + Ui.S(3);
        y += Ui.S(10);
      }
      bar = new Bar { Bounds = new Rectangle(pad, y, inner, Ui.S(8)) };
      Controls.Add(bar); y += Ui.S(16);
      var stateFont = new Font("Segoe UI", 8.5f);
      state = new Label { Text = "", ForeColor = Ui.Muted, Font = stateFont,
        Bounds = new Rectangle(pad, y, inner, textHeight("A\nB", stateFont, inner)) };
      Controls.Add(state); y = state.Bottom + Ui.S(12);

      main = new Button { Text = "DOWNLOAD", Bounds = new Rectangle(pad, y, Ui.S(210), Ui.S(36)), FlatStyle = FlatStyle.Flat,
        BackColor = Ui.Gold, ForeColor = Color.Black, Font = new Font("Segoe UI Semibold", 9.5f), Cursor = Cursors.Hand };
      main.FlatAppearance.BorderSize = 0; main.Click += (s, e) => MainClick(); Controls.Add(main);
      later = new Button { Text = "LATER", Bounds = new Rectangle(pad + Ui.S(222), y, Ui.S(110), Ui.S(36)), FlatStyle = FlatStyle.Flat,
        BackColor = Ui.Panel, ForeColor = Ui.Text, Font = new Font("Segoe UI Semibold", 9.5f), Cursor = Cursors.Hand };
      later.FlatAppearance.BorderColor = Ui.Line; later.Click += (s, e) => Close(); Controls.Add(later);
      ClientSize = new Size(W, main.Bottom + pad);
      AcceptButton = main;
      // The call needs a window handle, so it runs on HandleCreated, and any failure is ignored.
      HandleCreated += (s, e) => { try { int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { } };
      Shown += (s, e) => Start();
    }

    void MainClick() {
      // ready is checked first, so after a finished download the button installs. While a download
      // runs, a click cancels it as a pause. Otherwise the click starts a new run, which serves as
      // resume or retry.
      if (ready) { main.Enabled = false; state.Text = "Installing…"; if (InstallNow != null) InstallNow(); return; }
      if (running) { cts.Cancel(); return; }
      Start();
    }

    async void Start() {
      // Prevents a second concurrent download when Shown and a click both reach Start.
      if (running || ready) return;
      running = true; cts = new CancellationTokenSource();
      runStart = -1; speed = 0;
      main.Text = "PAUSE"; state.ForeColor = Ui.Muted; state.Text = "Connecting…";
      var tok = cts.Token;
      DateTime lastUi = DateTime.MinValue;
      try {
        await Task.Run(() => Updater.Download(info, url, (have, total) => {
          var now = DateTime.Now;
          // Runs on the worker thread and drops updates less than 120 ms apart. The final one
          // (have >= total) is never dropped, so the last count always reaches the screen.
          if ((now - lastUi).TotalMilliseconds < 120 && have < total) return;
          lastUi = now;
          // BeginInvoke can throw once the form's handle is gone after closing, and that error is
          // swallowed.
          try { BeginInvoke((Action)(() => ShowProgress(have, total))); } catch { }
        }, tok));
        // After the await, code resumes on the UI thread, so controls are set directly.
        running = false; ready = true;
        bar.Value = 1; state.ForeColor = Ui.Text;
        state.Text = "Downloaded and checked. The player will close and open again in a moment.";
        main.Text = "INSTALL AND RESTART"; later.Text = "LATER";
      } catch (OperationCanceledException) {
        running = false;
        // Closing cancels the download, so this path can run after disposal. It returns before
        // touching any control.
        if (IsDisposed) return;
        main.Text = "RESUME";
        // For example, a bar value of 0.437 gives "Paused at 43%".
        state.Text = "Paused" + (bar.Value > 0 ? " at " + (int)(bar.Value * 100) + "%" : "") + ". It carries on from here, even after a restart.";
      } catch (Exception e) {
        running = false;
        if (IsDisposed) return;
        main.Text = "TRY AGAIN"; state.ForeColor = Ui.Gold;
        state.Text = e is WebException ? "Can't reach ZALNETIA. Check your internet and try again." : e.Message;
      }
    }

    void ShowProgress(long have, long total) {
      if (IsDisposed) return;
      if (runStart < 0) { runStart = have; runT0 = DateTime.Now; }
      double dt = (DateTime.Now - runT0).TotalSeconds;
      // Speed is computed only after 0.3 s, because tiny intervals give wild values. For example,
      // 2,000,000 new bytes over 2 s gives 1,000,000 B/s.
      if (dt > 0.3) speed = (have - runStart) / dt;
      bar.Value = total > 0 ? Math.Min(1, have / (double)total) : 0;
      string detail = Updater.Size(have) + (total > 0 ? " of " + Updater.Size(total) : "");
      if (speed > 0) detail += "  ·  " + Updater.Size((long)speed) + "/s";
      // 150 s remaining shows as "2 min 30 s left". With an unknown total of 0, no time left is
      // shown.
      if (speed > 0 && total > have) { var eta = TimeSpan.FromSeconds((total - have) / speed);
        detail += "  ·  " + (eta.TotalMinutes >= 1 ? (int)eta.TotalMinutes + " min " : "") + eta.Seconds + " s left"; }
      state.Text = detail;
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
      // Cancelling lets Start's cancel path end the run, and closing itself is never blocked.
      if (running && cts != null) cts.Cancel();
      base.OnFormClosing(e);
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

    public class Bar : Control {
      double v;
      /// <summary>
      /// Clamped to the range 0 to 1, and each set repaints the bar.
      /// </summary>
      public double Value { get { return v; } set { v = Math.Max(0, Math.Min(1, value)); Invalidate(); } }
      public Bar() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Ui.Bg; }
      protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(BackColor);
        // Subtracting 1 keeps the antialiased edge inside the control, and a radius of half the
        // height gives pill-shaped ends.
        var r = new RectangleF(0, 0, Width - 1, Height - 1); float rad = (Height - 1) / 2f;
        using (var p = Ui.Round(r, rad)) using (var b = new SolidBrush(Color.FromArgb(44, 44, 44))) g.FillPath(b, p);
        // The fill is at least Height wide, so tiny progress still draws a full rounded cap.
        if (v > 0) { var fr = new RectangleF(0, 0, Math.Max(Height, (float)((Width - 1) * v)), Height - 1);
          using (var p = Ui.Round(fr, rad)) using (var b = new SolidBrush(Ui.Gold)) g.FillPath(b, p); }
      }
    }
  }
}
