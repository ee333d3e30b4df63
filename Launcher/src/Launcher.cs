/*
 * Finds the bundled interpreter and script next to the executable and builds a command line that
 * quotes the script path and each forwarded argument. It starts that process without waiting for
 * it. A missing file or a failed start shows an error box and returns exit code 1; otherwise Main
 * returns 0 once the process has started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

// BrabeTec micro-launcher.
//
// A normal Windows program that starts the bundled Python (pythonw.exe) right
// away and exits.
internal static class Launcher
{
    [STAThread]
    private static int Main(string[] args)
    {
        // BaseDirectory usually ends with a backslash; trimming it leaves Path.Combine to insert
        // exactly one separator.
        string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        string pythonw = Path.Combine(root, @"python\pythonw.exe");
        string script = Path.Combine(root, "brabetec_win.py");

        // Both files are checked before any start attempt, so an incomplete install gets this
        // specific message.
        if (!File.Exists(pythonw) || !File.Exists(script))
        {
            MessageBox.Show(
                "BrabeTec is incomplete (python\\pythonw.exe or brabetec_win.py is missing)." +
                "\n\nPlease download BrabeTec again from downloads.example and install it.",
                "BrabeTec", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // The -B option stops Python from writing bytecode files, and -X utf8 turns on UTF-8 mode.
        // The script path comes before the forwarded arguments so that the script receives them.
        StringBuilder cmd = new StringBuilder("-B -X utf8 ").Append(Quote(script));
        foreach (string arg in args)
        {
            cmd.Append(' ').Append(Quote(arg));
        }

        ProcessStartInfo psi = new ProcessStartInfo(pythonw, cmd.ToString());
        psi.WorkingDirectory = root;
        psi.UseShellExecute = false;

        try
        {
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show("BrabeTec could not start:\n\n" + ex.Message,
                "BrabeTec", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }

    // Quote one command-line argument the way Windows expects
    // (same rules as CommandLineToArgvW/.NET).
    private static string Quote(string s)
    {
        // Non-empty text with no space, tab or quote is passed unchanged. An empty string still
        // gets quotes, so it survives as an argument.
        if (s.Length > 0 && s.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0)
        {
            return s;
        }
        StringBuilder q = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in s)
        {
            if (ch == '\\')
            {
                backslashes++;
            }
            else if (ch == '"')
            {
                // Backslashes before a quote are doubled, plus one more to escape the quote
                // itself. For example, a\"b becomes "a\\\"b".
                q.Append('\\', backslashes * 2 + 1);
                q.Append('"');
                backslashes = 0;
            }
            else
            {
                // Backslashes not followed by a quote are literal, so they are written back as
                // they were.
                q.Append('\\', backslashes);
                backslashes = 0;
                q.Append(ch);
            }
        }
        // Trailing backslashes are doubled so they don't escape the closing quote. For example, my
        // dir\ becomes "my dir\\".
        q.Append('\\', backslashes * 2);
        q.Append('"');
        return q.ToString();
    }
}
