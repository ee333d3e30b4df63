/*
 * Runs the built launcher from the app folder beside the test binaries. It checks what reaches the
 * Python script, and it uses reflection to check how the private Quote method escapes arguments.
 * Because the launcher returns before the script finishes, ReadWhenWritten polls for the script's
 * output file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

// Both test classes share the install folder and the app folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    static readonly string App = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");

    [Fact]
    public void LaunchHandsFilesToScriptInOrder()
    {
        string received = Path.Combine(App, "received.txt");
        File.Delete(received);
        // The first path has a space and is quoted by hand, while the second is passed bare; the
        // script must get both as whole arguments, in this order.
        string a = Path.Combine(Path.GetTempPath(), "my song.flac"), b = Path.Combine(Path.GetTempPath(), "b.wav");
        Process p = Process.Start(new ProcessStartInfo(Path.Combine(App, "VisioApp.exe"), "\"" + a + "\" " + b)
        {
            UseShellExecute = false
        });
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        Assert.Equal(new[] { a, b }, ReadWhenWritten(received, 2));
        File.Delete(received);
    }

    [Fact]
    public void QuoteFollowsWindowsRules()
    {
        MethodInfo quote = Assembly.LoadFrom(Path.Combine(App, "VisioApp.exe")).GetType("Launcher")
            .GetMethod("Quote", BindingFlags.NonPublic | BindingFlags.Static);
        Func<string, string> q = s => (string)quote.Invoke(null, new object[] { s });
        // For input a\"b, the backslash before the quote is doubled and the quote gets its own
        // backslash, and the whole is wrapped in quotes.
        Assert.Equal("\"a\\\\\\\"b\"", q("a\\\"b"));
        // The space forces quotes, and the trailing backslash is doubled so it cannot escape the
        // closing quote.
        Assert.Equal("\"C:\\my dir\\\\\"", q("C:\\my dir\\"));
        Assert.Equal("\"\"", q(""));
        Assert.Equal("C:\\dir\\song.flac", q("C:\\dir\\song.flac"));
    }

    // The launcher exits as soon as Python is started; the script writes its file a moment later.
    internal static string[] ReadWhenWritten(string path, int lines)
    {
        // Up to 100 tries 100 ms apart, about ten seconds in all; with lines at 0 it returns as
        // soon as the file exists, and null means the file never appeared.
        for (int i = 0; i < 100; i++)
        {
            if (File.Exists(path) && File.ReadAllLines(path).Length >= lines)
            {
                return File.ReadAllLines(path);
            }
            Thread.Sleep(100);
        }
        return File.Exists(path) ? File.ReadAllLines(path) : null;
    }
}
