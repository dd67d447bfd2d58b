/*
 * Finds the engine executable and launcher project beside this assembly, then either shows unzip
 * instructions when they are absent or starts the engine on the launcher project with the package
 * root passed as a project argument. A launcher folder named in the local app data record replaces
 * the bundled one when its id passes the pattern and it holds project.godot. When
 * WELVALIA_EXE_PLAN names a file, the decision is written there as JSON instead of acted on, with
 * the same exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

static class WelvaliaLauncher
{
    const string EngineName = "Godot_v4.7.2-stable_win64.exe";
    /// <summary>
    /// The pattern allows only lowercase letters, digits, dots and hyphens, at most 41 characters,
    /// so an id cannot hold a path separator; ".." is rejected separately in Newer.
    /// </summary>
    static readonly Regex LauncherId = new Regex("^[a-z0-9][a-z0-9.-]{0,40}$");

    [STAThread]
    static int Main()
    {
        string plan = Environment.GetEnvironmentVariable("WELVALIA_EXE_PLAN");
        string root = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
        string engine = Path.Combine(Path.Combine(root, "engine"), EngineName);
        string launcher = Path.Combine(root, "launcher");
        if (!File.Exists(engine) || !File.Exists(Path.Combine(launcher, "project.godot")))
        {
            if (!string.IsNullOrEmpty(plan))
            {
                Write(plan, "{\"result\":\"missing\"}");
                return 1;
            }
            MessageBox.Show(
                "Welvalia needs to be unzipped before it can start.\n\n" +
                "1. Close this message.\n" +
                "2. Find the Welvalia zip you downloaded (usually in Downloads).\n" +
                "3. Right-click it, choose \"Extract All...\", then click \"Extract\".\n" +
                "4. In the new folder, double-click Welvalia.\n\n" +
                "Still stuck? Email support@game-help.example.",
                "Welvalia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }

        string newer = Newer();
        if (newer != null) launcher = newer;
        // Arguments after the bare "--" go to the project, not the engine. A root of C:\W gives
        // --path "C:\W\launcher" -- "--package=C:\W".
        string arguments = "--path " + Quote(launcher) + " -- " + Quote("--package=" + root);

        if (!string.IsNullOrEmpty(plan))
        {
            Write(plan, "{\"result\":\"start\",\"engine\":" + Json(engine) +
                ",\"arguments\":" + Json(arguments) +
                ",\"launcher\":" + Json(newer == null ? "bundled" : Path.GetFileName(newer)) + "}");
            return 0;
        }
        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(engine, arguments);
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = root;
            // Start does not wait for the engine, so 0 only means the process was launched.
            Process.Start(startInfo);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Welvalia could not start.\n\n" + ex.Message + "\n\nEmail support@game-help.example with a screenshot of this message.",
                "Welvalia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }
    }

    // Best-effort: if an update already landed, the newest launcher version
    // becomes current, so a launcher fix reaches even people still running
    // the package they downloaded, on the next open.
    static string Newer()
    {
        try
        {
            string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            if (string.IsNullOrEmpty(local)) local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string data = Path.Combine(local, "Welvalia Alpha");
            string record = Path.Combine(data, "launcher-current.txt");
            if (!File.Exists(record)) return null;
            string[] lines = File.ReadAllLines(record);
            // An empty record yields an empty id, which fails the pattern, so the bundled launcher
            // is kept.
            string id = (lines.Length > 0 ? lines[0] : "").Trim();
            if (!LauncherId.IsMatch(id) || id.Contains("..")) return null;
            string path = Path.Combine(Path.Combine(data, "launcher"), id);
            return File.Exists(Path.Combine(path, "project.godot")) ? path : null;
        }
        catch (Exception) { return null; }
    }

    // Windows command-line quoting (Microsoft's rules).
    static string Quote(string s)
    {
        StringBuilder output = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in s)
        {
            if (c == '\\') { slashes++; continue; }
            // Backslashes are held back and doubled only before a quote, plus one more to escape
            // the quote itself. For a\"b the single held slash becomes three, giving "a\\\"b".
            output.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            output.Append(c);
        }
        // Trailing backslashes are doubled so the closing quote is not escaped, e.g. C:\d\ becomes
        // "C:\d\\".
        output.Append('\\', slashes * 2);
        return output.Append('"').ToString();
    }

    static string Json(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < ' ') b.AppendFormat("\\u{0:x4}", (int)c);
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    static void Write(string path, string text)
    {
        // The file is UTF-8 without a byte-order mark. Write failures are ignored, leaving the
        // exit code as the only signal.
        try { File.WriteAllText(path, text, new UTF8Encoding(false)); }
        catch (Exception) { }
    }
}
