/*
 * Drives Setup's Installer, SetupForm, UpdateForm and RunningFrom against a scratch home made for
 * each run, so installs, shortcuts and the version record are written under a temp folder. Tests
 * run one at a time and share this state: each begins with its own Install call, and a later
 * install replaces what an earlier test left. The app folder beside the test binaries is the
 * install source, which is why moving it away makes Install throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SetupTests
{
    /// <summary>
    /// A new GUID for each run keeps runs from seeing each other's files.
    /// </summary>
    static readonly string Home = Path.Combine(Path.GetTempPath(), "visioapp-tests-" + Guid.NewGuid().ToString("N"));

    // Mono takes these folders from XDG's variables: the install, Start menu, Send to and desktop
    // shortcuts all land in a scratch folder, never in the user's own.
    static SetupTests()
    {
        Directory.CreateDirectory(Path.Combine(Home, "config"));
        // Mono reads the desktop folder from this user-dirs.dirs line, so the desktop shortcut
        // lands in Home/Desktop.
        File.WriteAllText(Path.Combine(Home, "config", "user-dirs.dirs"), "XDG_DESKTOP_DIR=\"" + Path.Combine(Home, "Desktop") + "\"\n");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
    }

    static string Lnk(params string[] path)
    {
        // Start menu and Send to shortcuts are expected under config/Microsoft/Windows inside the
        // XDG config folder.
        return Path.Combine(new[] { Home, "config", "Microsoft", "Windows" }.Concat(path).ToArray());
    }

    [Fact]
    public void InstallCopiesAppRecordsVersionAndMakesShortcuts()
    {
        List<int> steps = new List<int>();
        // The first install asks for a desktop shortcut and records each reported progress value;
        // the last one must be 100.
        Installer.Install(true, (p, s) => steps.Add(p));

        Assert.Equal(Path.Combine(Home, "data", "Programs", "VisioApp"), Setup.InstallDir);
        foreach (string f in new[] { "VisioApp.exe", "brabetec_win.py", Path.Combine("python", "pythonw.exe") })
            Assert.True(File.Exists(Path.Combine(Setup.InstallDir, f)), f);
        Assert.Equal(BuildInfo.Version, Setup.InstalledVersion());
        string exe = Path.Combine(Setup.InstallDir, "VisioApp.exe");
        foreach (string lnk in new[] { Lnk("Start Menu", "Programs", "VisioApp.lnk"), Lnk("SendTo", "VisioApp.lnk"), Path.Combine(Home, "Desktop", "VisioApp.lnk") })
            Assert.Equal(exe, File.ReadAllLines(lnk)[0]);
        Assert.Equal(100, steps.Last());

        // Installing again without the desktop option must remove the desktop shortcut.
        Installer.Install(false, (p, s) => { });
        Assert.False(File.Exists(Setup.DesktopLnk));
    }

    [Fact]
    public void SetupFormOffersUpdateWithDesktopBoxAsTheShortcutIs()
    {
        Installer.Install(false, (p, s) => { });
        using (SetupForm form = new SetupForm())
        {
            Assert.Equal("Update VisioApp", form.Text);
            Assert.Equal("Update", ((Button)form.AcceptButton).Text);
            // The desktop box is the first check box in the form's first panel. It is unticked
            // because the install just before left no desktop shortcut.
            CheckBox desktop = form.Controls.OfType<Panel>().First().Controls.OfType<CheckBox>().First();
            Assert.False(desktop.Checked);
        }
    }

    [Fact]
    public void UpdateFormWaitsInstallsStartsAppAndCloses()
    {
        Installer.Install(false, (p, s) => { });
        string received = Path.Combine(Setup.InstallDir, "received.txt");
        File.Delete(received);
        // With the version file gone, only the update can make InstalledVersion match
        // BuildInfo.Version again.
        File.Delete(Setup.VersionFile);
        // UpdateForm is given this short process's id and must wait for it to exit before
        // installing.
        Process old = Process.Start("sleep", "2");

        UpdateForm form = new UpdateForm(old.Id);
        bool closedEarly = false;
        // Alt+F4 while it waits: the window stays until the update is done.
        form.Shown += delegate { form.Close(); closedEarly = form.IsDisposed || !form.Visible; };
        Application.Run(form);

        Assert.False(closedEarly);
        Assert.True(old.HasExited);
        Assert.Equal(BuildInfo.Version, Setup.InstalledVersion());
        // received.txt appears only once the installed launcher has run the script after the
        // update; asking for zero lines means any content counts.
        Assert.NotNull(LauncherTests.ReadWhenWritten(received, 0));
    }

    [Fact]
    public void RunningFromFindsAppThatInstallThenEnds()
    {
        Installer.Install(false, (p, s) => { });
        string copy = Path.Combine(Setup.InstallDir, "sleep");
        // A copy of sleep started from the install folder lets RunningFrom be checked by where the
        // executable lives, and lets a reinstall end it.
        File.Copy("/bin/sleep", copy, true);
        Process running = Process.Start(copy, "60");
        try
        {
            Assert.Contains(running.Id, Setup.RunningFrom(Setup.InstallDir).Select(p => p.Id));
            Assert.Empty(Setup.RunningFrom(Path.Combine(Home, "config")));
            Installer.Install(false, (p, s) => { });
            Assert.True(running.WaitForExit(5000));
        }
        finally
        {
            // Kill the process only if the install did not end it, then remove the copy.
            if (!running.HasExited) running.Kill();
            File.Delete(copy);
        }
    }

    [Fact]
    public void InstallFailsWhenAppFolderIsMissing()
    {
        string app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
        Directory.Move(app, app + ".off");
        try
        {
            Assert.Throws<DirectoryNotFoundException>(() => Installer.Install(false, (p, s) => { }));
        }
        finally
        {
            // Restores the folder so later tests still have their install source.
            Directory.Move(app + ".off", app);
        }
    }
}
