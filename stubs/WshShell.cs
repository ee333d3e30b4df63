// Stand-in for Windows Script Host's shell object ("WScript.Shell"), which makes .lnk shortcuts through
// COM on Windows. Mono has no COM: its Interaction.CreateObject("WScript.Shell") makes this class, found
// in this DLL beside Setup.exe. Only the members Setup calls; a shortcut is a text file holding its
// target and working folder, not the binary .lnk format.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WshShell {
  public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); }
}

public class WshShortcut {
  readonly string path;
  public WshShortcut(string path) { this.path = path; }
  public string TargetPath { get; set; }
  public string WorkingDirectory { get; set; }

  public void Save() {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    File.WriteAllLines(path, new string[] { TargetPath, WorkingDirectory });
  }
}
