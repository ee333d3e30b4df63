/*
 * Installs a desktop app per user, through one of two windows: a two-page wizard for a manual
 * install or update, or a small progress window used when the running app hands over with an
 * /update argument. Both windows run Installer.Install on a background thread. Its progress
 * callback passes bar and status updates back to the UI thread through BeginInvoke. Each window
 * refuses to close while its busy flag is set. Install stops processes running from the install
 * folder, copies the app folder into it, writes version.txt and creates shortcuts, and that
 * version file is what later runs read to tell an update from a fresh install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Wizard with two panels in the same spot: page1 holds the options and progress, and page2
/// replaces it only after a successful install.
/// </summary>
class SetupForm : BaseForm {
  readonly Panel page1 = new Panel();
  readonly Panel page2 = new Panel();
  readonly Label status;
  readonly CheckBox desktop = new CheckBox();
  readonly CheckBox startNow = new CheckBox();
  readonly ProgressBar bar = new ProgressBar();
  readonly Btn install, cancel, finish;
  /// <summary>
  /// Set while the install thread runs; OnFormClosing reads it to block closing mid-copy.
  /// </summary>
  bool busy;

  public SetupForm() : base(600, 430) {
    string prevVersion = Setup.InstalledVersion();
    // A readable version.txt in the install folder is the only sign of an earlier install, so its
    // text decides every update-versus-install wording below.
    bool isUpdate = prevVersion != null;
    Text = isUpdate ? "Update VisioApp" : "Install VisioApp";

    PictureBox pb = new PictureBox();
    pb.Image = Setup.Logo(192); pb.SizeMode = PictureBoxSizeMode.Zoom;
    pb.Location = new Point(36, 34); pb.Size = new Size(64, 64);
    Controls.Add(pb);
    L("VisioApp", 22, Setup.Ink, true, 114, 30, 400, 44);
    L("by Mivirio\u2009\u00b7\u2009version " + BuildInfo.Version, 10, Setup.Dim, false, 117, 74, 400, 24);

    foreach (Panel x in new Panel[] { page1, page2 }) {
      x.Location = new Point(36, 120); x.Size = new Size(528, 230);
      x.BackColor = Color.White; Controls.Add(x);
    }

    // ---- page 1 ----
    Label body = new Label();
    body.Text = isUpdate
      ? "This updates VisioApp " + prevVersion + " to version " + BuildInfo.Version + ". Your shortcuts stay where they are."
      : "VisioApp shows what your music files really are: genuine lossless, upsampled, or converted from MP3. Everything is analysed on this PC. Nothing is uploaded.";
    body.Font = new Font("Segoe UI", 10.5f); body.ForeColor = Setup.Ink;
    body.Location = new Point(0, 0); body.Size = new Size(528, 72);
    page1.Controls.Add(body);

    page1.Controls.Add(new Label {
      Text = "Installs for you only (no administrator needed) in:\n" + Setup.InstallDir,
      ForeColor = Setup.Dim, Location = new Point(0, 82), Size = new Size(528, 44), AutoEllipsis = true
    });

    desktop.Text = "Put a VisioApp shortcut on the desktop";
    // On a fresh install the box starts checked; on an update it mirrors whether the desktop
    // shortcut exists now, so the update keeps the user's earlier choice.
    desktop.Checked = !isUpdate || File.Exists(Setup.DesktopLnk);
    desktop.Location = new Point(0, 134); desktop.Size = new Size(528, 26);
    page1.Controls.Add(desktop);

    if (!Setup.HasWebView2()) {
      LinkLabel g = new LinkLabel();
      g.Text = "VisioApp needs Microsoft Edge WebView2, which this PC does not seem to have. Get it here (free from Microsoft).";
      g.Location = new Point(0, 166); g.Size = new Size(528, 40);
      g.ForeColor = Color.FromArgb(176, 52, 40);
      g.LinkColor = Setup.Orange; g.ActiveLinkColor = Setup.Orange;
      // The link area is found by searching the text, so only the phrase "Get it here" is
      // clickable and it stays correct if the wording before it changes.
      g.LinkArea = new LinkArea(g.Text.IndexOf("Get it here"), "Get it here".Length);
      g.LinkClicked += (s, e) => Setup.OpenUrl("https://developer.microsoft.com/microsoft-edge/webview2/");
      page1.Controls.Add(g);
    }

    bar.Location = new Point(0, 186); bar.Size = new Size(528, 8); bar.Visible = false;
    page1.Controls.Add(bar);
    status = new Label { Location = new Point(0, 200), Size = new Size(528, 24), ForeColor = Setup.Dim };
    page1.Controls.Add(status);

    // ---- page 2 ----
    page2.Visible = false;
    page2.Controls.Add(new Label {
      Text = "VisioApp " + BuildInfo.Version + " is installed.",
      Font = new Font("Segoe UI Semibold", 13f), ForeColor = Setup.Ink,
      Location = new Point(0, 0), Size = new Size(528, 30)
    });
    page2.Controls.Add(new Label {
      Text = "Find it in the Start menu. Drop music files or folders on its window, or right-click files in Explorer › Send to › VisioApp.",
      Font = new Font("Segoe UI", 10.5f),
      Location = new Point(0, 36), Size = new Size(528, 48)
    });

    Panel card = new Panel();
    card.Location = new Point(0, 96); card.Size = new Size(528, 82);
    card.BackColor = Color.FromArgb(238, 241, 255);
    card.Cursor = Cursors.Hand;
    Label cTitle = new Label { Text = "Found masked MP3s?", Font = new Font("Segoe UI Semibold", 10.5f), Location = new Point(16, 12), Size = new Size(496, 22), BackColor = Color.Transparent };
    Label cText = new Label { Text = "RestoreMP3 rebuilds the missing top end as 24-bit FLAC or WAV.", ForeColor = Setup.Dim, Location = new Point(16, 34), Size = new Size(496, 20), BackColor = Color.Transparent };
    Label cLink = new Label { Text = "audio-repair.example \u2197", Font = new Font("Segoe UI Semibold", 10), ForeColor = Color.FromArgb(51, 85, 255), Location = new Point(16, 54), Size = new Size(496, 22), BackColor = Color.Transparent };
    // Clicks on a child label do not reach the panel behind it, so the panel and all three labels
    // each get the same handler.
    foreach (Control x in new Control[] { card, cTitle, cText, cLink }) {
      x.Cursor = Cursors.Hand;
      x.Click += (s, e) => Setup.OpenUrl("https://audio-repair.example/");
    }
    card.Controls.AddRange(new Control[] { cTitle, cText, cLink });
    page2.Controls.Add(card);

    startNow.Text = "Start VisioApp now"; startNow.Checked = true;
    startNow.Location = new Point(0, 194); startNow.Size = new Size(300, 26);
    page2.Controls.Add(startNow);

    install = new Btn(isUpdate ? "Update" : "Install", true);
    install.Location = new Point(440, 366);
    cancel = new Btn("Cancel", false);
    cancel.Location = new Point(306, 366);
    finish = new Btn("Finish", true);
    finish.Location = new Point(440, 366);
    finish.Visible = false;

    Controls.AddRange(new Control[] { install, cancel, finish });
    // Enter triggers install and Esc triggers cancel until a successful install moves both keys to
    // finish.
    AcceptButton = install; CancelButton = cancel;

    cancel.Click += delegate { Close(); };
    install.Click += delegate { DoInstall(); };
    // Starting the app happens before Close, and only when the box on page2 is still checked.
    finish.Click += delegate { if (startNow.Checked) Installer.Start(); Close(); };
  }

  void DoInstall() {
    // Only asks when a process is running from the install folder; declining the prompt leaves
    // everything untouched, and accepting it lets Install kill those processes.
    if (Setup.RunningFrom(Setup.InstallDir).Count > 0 &&
        MessageBox.Show(this, "VisioApp is open. Close it and continue?", "VisioApp setup",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
      return;

    busy = true;
    install.Enabled = cancel.Enabled = desktop.Enabled = false;
    bar.Visible = true;
    // Read here on the UI thread, because the worker thread must not touch controls.
    bool wantDesktop = desktop.Checked;

    // Background thread, so the window keeps painting; every control change from it goes through
    // BeginInvoke.
    new Thread(delegate () {
      Exception err = null;
      try {
        Installer.Install(wantDesktop, delegate (int p, string s) {
          BeginInvoke(new MethodInvoker(delegate {
            // Clamped to the bar's maximum so a progress value above it cannot make the assignment
            // throw.
            bar.Value = Math.Min(bar.Maximum, p);
            status.Text = s;
          }));
        });
      } catch (Exception ex) { err = ex; }

      // Runs on the UI thread after Install returns or throws; busy is cleared first so the window
      // can close afterwards.
      BeginInvoke(new MethodInvoker(delegate {
        busy = false;
        if (err != null) {
          MessageBox.Show(this, "VisioApp could not be installed:\n\n" + err.Message, "VisioApp setup",
                          MessageBoxButtons.OK, MessageBoxIcon.Error);
          // On failure the controls return to their starting state, so the user can retry or
          // cancel.
          install.Enabled = cancel.Enabled = desktop.Enabled = true;
          bar.Visible = false;
          status.Text = "";
          return;
        }
        page1.Visible = false; page2.Visible = true;
        install.Visible = cancel.Visible = false; finish.Visible = true;
        // After success Enter and Esc both mean finish, which may also start the app.
        AcceptButton = finish; CancelButton = finish;
        finish.Focus();
      }));
    }) { IsBackground = true }.Start();
  }

  protected override void OnFormClosing(FormClosingEventArgs e) {
    if (busy) { e.Cancel = true; return; }
    base.OnFormClosing(e);
  }
}

/// <summary>
/// Window for the /update handover: it has no buttons, does its work as soon as it is shown, and
/// closes only when done.
/// </summary>
class UpdateForm : BaseForm {
  /// <summary>
  /// Starts true so the window cannot close before the worker finishes; only the final UI-thread
  /// callback clears it.
  /// </summary>
  bool busy = true;

  public UpdateForm(int pid) : base(440, 150) {
    // Removing the control box hides the close button; Alt+F4 is refused in OnFormClosing. It only
    // closes itself once the work is done.
    Text = "Updating VisioApp"; ControlBox = false;
    PictureBox pb = new PictureBox();
    pb.Image = Setup.Logo(120); pb.SizeMode = PictureBoxSizeMode.Zoom;
    pb.Location = new Point(28, 28); pb.Size = new Size(40, 40);
    Controls.Add(pb);
    L("Updating VisioApp to " + BuildInfo.Version + "\u2026", 12, Setup.Ink, true, 82, 26, 340, 28);
    // Kept as a local because L returns the added label, which the progress callback updates
    // later.
    Label status = L("Waiting for VisioApp to close\u2026", 9.75f, Setup.Dim, false, 84, 56, 340, 22);
    ProgressBar bar = new ProgressBar();
    bar.Location = new Point(28, 100); bar.Size = new Size(384, 8);
    Controls.Add(bar);

    // Read before the work starts, so an existing desktop shortcut is kept and a missing one stays
    // missing.
    bool desktop = File.Exists(Setup.DesktopLnk);
    Shown += delegate {
      new Thread(delegate () {
        Exception err = null;
        try {
          // Waits up to 20 seconds for the handing-over process to exit. A pid of 0 skips the
          // wait, and an exception, such as an already gone process, is swallowed. Install then
          // kills anything still running from the folder.
          try { if (pid > 0) Process.GetProcessById(pid).WaitForExit(20000); } catch { }
          Installer.Install(desktop, delegate (int p, string s) {
            BeginInvoke(new MethodInvoker(delegate { bar.Value = Math.Min(bar.Maximum, p); status.Text = s; }));
          });
        } catch (Exception ex) { err = ex; }

        BeginInvoke(new MethodInvoker(delegate {
          busy = false;
          if (err != null)
            MessageBox.Show(this, "VisioApp could not be updated:\n\n" + err.Message +
                            "\n\nYou can download it again from mivirio.com.", "VisioApp",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
          // The app is started again even after a failed update, once the error box is dismissed.
          Installer.Start();
          Close();
        }));
      }) { IsBackground = true }.Start();
    };
  }

  protected override void OnFormClosing(FormClosingEventArgs e) {
    if (busy) { e.Cancel = true; return; }
    base.OnFormClosing(e);
  }
}

/// <summary>
/// Shared window frame for both windows: fixed size, white, centred, no maximize, default font.
/// </summary>
class BaseForm : Form {
  public BaseForm(int w, int h) {
    ClientSize = new Size(w, h); BackColor = Color.White;
    FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    Font = new Font("Segoe UI", 9f);
  }

  /// <summary>
  /// Adds a label directly to this form, not to a panel, and returns it so the caller can change
  /// its text later.
  /// </summary>
  protected Label L(string text, float size, Color color, bool bold, int x, int y, int w, int h) {
    Label l = new Label {
      Text = text, Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", size), ForeColor = color,
      Location = new Point(x, y), Size = new Size(w, h)
    };
    Controls.Add(l);
    return l;
  }
}

class Btn : Button {
  public Btn(string text, bool primary) {
    Text = text; Size = new Size(124, 36); FlatStyle = FlatStyle.Flat;
    Font = new Font("Segoe UI Semibold", 10f);
    // Primary buttons get the orange fill with white text and no border; other buttons keep the
    // plain flat style.
    if (primary) { BackColor = Setup.Orange; ForeColor = Color.White; FlatAppearance.BorderSize = 0; }
  }
}

static class Setup {
  public static readonly Color Ink = Color.FromArgb(28, 30, 38);
  public static readonly Color Dim = Color.FromArgb(108, 112, 124);
  public static readonly Color Orange = Color.FromArgb(240, 116, 32);
  // Per user, so no administrator is needed.
  public static readonly string InstallDir = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VisioApp");
  public static readonly string DesktopLnk = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VisioApp.lnk");
  internal static readonly string VersionFile = Path.Combine(InstallDir, "version.txt");

  [STAThread]
  static void Main(string[] args) {
    // Both calls must come before the first window is created, which is why they run before either
    // Application.Run.
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // The running app hands over with "/update PID" and exits; a missing or bad PID waits for nothing.
    int pid = 0;
    if (args.Length > 0 && args[0].Equals("/update", StringComparison.OrdinalIgnoreCase)) {
      // A second argument that is not a number leaves pid at 0, so UpdateForm skips waiting.
      if (args.Length > 1) int.TryParse(args[1], out pid);
      Application.Run(new UpdateForm(pid));
    } else Application.Run(new SetupForm());
  }

  public static string InstalledVersion() {
    // Trim drops a trailing newline or spaces; null means no earlier install.
    return File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : null;
  }

  // The logo art is not part of the sources: a plain placeholder shape in the brand colour.
  public static Bitmap Logo(int px) {
    Bitmap b = new Bitmap(px, px);
    using (Graphics g = Graphics.FromImage(b))
    using (Brush br = new SolidBrush(Orange)) {
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // Drawn one pixel short in each direction so the anti-aliased edge stays inside the bitmap;
      // 192 pixels shown in a 64-pixel box keeps it sharp when scaled.
      g.FillEllipse(br, 0, 0, px - 1, px - 1);
    }
    return b;
  }

  // The WebView2 Runtime's documented check: a version in "pv" under its EdgeUpdate client key,
  // machine-wide (32- or 64-bit view) or per user.
  public static bool HasWebView2() {
    const string key = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    foreach (string k in new string[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\" + key,
                                        @"HKEY_LOCAL_MACHINE\SOFTWARE\" + key, @"HKEY_CURRENT_USER\Software\" + key }) {
      string pv = Microsoft.Win32.Registry.GetValue(k, "pv", null) as string;
      // Registry.GetValue returns null for a missing key, so an absent location just moves on to
      // the next; the first usable version ends the search.
      if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0") return true;
    }
    return false;
  }

  public static void OpenUrl(string url) { Process.Start(url); }

  public static List<Process> RunningFrom(string dir) {
    // A trailing separator is added so that a sibling folder whose name starts the same, such as
    // VisioApp2, does not match.
    string d = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    List<Process> found = new List<Process>();
    foreach (Process p in Process.GetProcesses()) {
      // Other users' and system processes refuse to show their module; none of them can be ours.
      try { if (p.MainModule.FileName.StartsWith(d, StringComparison.OrdinalIgnoreCase)) found.Add(p); } catch { }
    }
    return found;
  }
}

static class Installer {
  static string Exe { get { return Path.Combine(Setup.InstallDir, "VisioApp.exe"); } }

  public static void Install(bool desktop, Action<int, string> progress) {
    // Progress runs 0 at start, 5 to 85 while copying, 90 for shortcuts and 100 at the end.
    progress(0, "Closing VisioApp\u2026");
    // The "Close it and continue?" prompt promised this; files in use could not be replaced.
    foreach (Process p in Setup.RunningFrom(Setup.InstallDir)) { p.Kill(); p.WaitForExit(10000); }

    // The payload is the app folder that the build puts beside Setup.exe.
    string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
    // All files under the payload folder, subfolders included; each keeps its relative path inside
    // the install folder.
    string[] files = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
    for (int i = 0; i < files.Length; i++) {
      // Cuts the source folder and its separator off, for example src\app\lib\a.dll becomes
      // lib\a.dll under the install folder.
      string to = Path.Combine(Setup.InstallDir, files[i].Substring(src.Length + 1));
      // Multiplying before dividing keeps integer maths from rounding to zero: with 10 files, i =
      // 5 gives 5 + 400 / 10 = 45. An empty folder never enters the loop, so nothing divides by
      // zero.
      progress(5 + 80 * i / files.Length, "Copying " + Path.GetFileName(to) + "\u2026");
      Directory.CreateDirectory(Path.GetDirectoryName(to));
      File.Copy(files[i], to, true);
    }
    // Written only after every copy succeeded, so a copy that throws never records the new
    // version.
    File.WriteAllText(Setup.VersionFile, BuildInfo.Version);

    progress(90, "Creating shortcuts\u2026");
    // Built by hand: Mono has no Programs or SendTo special folder.
    string win = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows");
    Shortcut(Path.Combine(win, "Start Menu", "Programs", "VisioApp.lnk"));
    Shortcut(Path.Combine(win, "SendTo", "VisioApp.lnk"));
    if (desktop) Shortcut(Setup.DesktopLnk);
    else if (File.Exists(Setup.DesktopLnk)) File.Delete(Setup.DesktopLnk);
    progress(100, "Done.");
  }

  // Windows Script Host's shell object makes .lnk files; it is COM, so it is used late-bound.
  static void Shortcut(string lnk) {
    // CreateShortcut returns a shortcut object for the path; nothing is written to disk until
    // Save.
    dynamic l = ((dynamic)Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell")).CreateShortcut(lnk);
    l.TargetPath = Exe; l.WorkingDirectory = Setup.InstallDir;
    l.Save();
  }

  /// <summary>
  /// Launches the installed executable by its full path inside the install folder.
  /// </summary>
  public static void Start() { Process.Start(Exe); }
}
