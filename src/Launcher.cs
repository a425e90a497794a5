using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

// Thin Windows launcher. It finds the disc and starts runtime\ac4.exe with
// vblank timing off (--vblanks 0) and the watchdog off (--watchdog 0).
// stdout/stderr go to last-play.log beside the launcher, overwritten per run,
// so there's one artifact regardless of how the previous session ended.
static class Launcher {
    const string Title = "Ace Combat 04: Shattered Skies";

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();

        string root = AppDomain.CurrentDomain.BaseDirectory;
        string data = Path.Combine(root, "runtime");
        string exe  = Path.Combine(data, "ac4.exe");
        string log  = Path.Combine(root, "last-play.log");

        if (!File.Exists(exe)) {
            Error("Could not find runtime\\ac4.exe next to this launcher.\n\nPut the launcher in the game folder (the one containing the 'runtime' folder).");
            return 1;
        }

        string disc = FindDisc(root, args);
        if (disc == null) {
            Error("No game disc found.\n\nPut your Ace Combat 04 USA ISO (SLUS-20152) in this folder, or drag the ISO onto the launcher.");
            return 1;
        }

        var psi = new ProcessStartInfo(exe) {
            Arguments = "--data " + Quote(data) + " --disc " + Quote(disc) +
                        " --vblanks 0 --watchdog 0",
            WorkingDirectory = root,
            UseShellExecute = false,     // required to redirect and to clean env
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        // Start from a clean PS2_* slate so a stale variable in the user's
        // environment can never change the run.
        var keys = new ArrayList(psi.EnvironmentVariables.Keys);
        foreach (string key in keys) {
            if (key.StartsWith("PS2_", StringComparison.OrdinalIgnoreCase))
                psi.EnvironmentVariables.Remove(key);
        }
        psi.EnvironmentVariables["PS2_SHADER_DIR"] = Path.Combine(data, "shaders");
        psi.EnvironmentVariables["PS2_SAVE_DIR"]  = Path.Combine(root, "saves");

        int code;
        try {
            // Overwrites any previous log (append false) and writes UTF-8 without a BOM, so each
            // run leaves a single log with no leading marker bytes.
            using (var writer = new StreamWriter(log, false, new UTF8Encoding(false)))
            using (var p = new Process { StartInfo = psi }) {
                writer.AutoFlush = true;
                // Output and error events arrive on separate threads, so this lock keeps lines
                // from both streams from interleaving inside one WriteLine.
                object gate = new object();
                DataReceivedEventHandler pump = delegate(object sender, DataReceivedEventArgs e) {
                    // A null line marks the end of its stream, not an empty line, so nothing is
                    // written for it.
                    if (e.Data == null) return;
                    lock (gate) writer.WriteLine(e.Data);
                };
                p.OutputDataReceived += pump;
                p.ErrorDataReceived += pump;
                p.Start();
                // Both async reads must start after Start, and both streams must drain, or the
                // child can block on a full pipe and WaitForExit never returns.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The parameterless wait also waits for the redirected streams to reach end of
                // stream, so the log is complete before the writer is disposed.
                p.WaitForExit();
                code = p.ExitCode;
            }
        } catch (Exception ex) {
            Error("Failed to start the game:\n\n" + ex.Message);
            return 1;
        }

        if (code != 0) {
            Error("Game exited with code " + code + ".\n\nPlease send last-play.log with your report.");
        }
        return code;
    }

    // Order: explicit dropped path, then game.iso, then a game folder holding
    // SYSTEM.CNF, then the first *.iso in the folder by name.
    static string FindDisc(string root, string[] args) {
        // A dropped path can be either an ISO file or an extracted folder. It is made absolute
        // because the child runs with its own working directory.
        if (args.Length > 0 && (File.Exists(args[0]) || Directory.Exists(args[0])))
            return Path.GetFullPath(args[0]);
        string iso = Path.Combine(root, "game.iso");
        if (File.Exists(iso)) return iso;
        string dir = Path.Combine(root, "game");
        if (File.Exists(Path.Combine(dir, "SYSTEM.CNF"))) return dir;
        string[] isos = Directory.GetFiles(root, "*.iso");
        // The sort makes the choice repeatable, since GetFiles returns files in no guaranteed
        // order.
        if (isos.Length > 0) { Array.Sort(isos, StringComparer.OrdinalIgnoreCase); return isos[0]; }
        return null;
    }

    /// <summary>
    /// The trailing backslash is trimmed because "C:\dir\" would escape the closing quote and merge
    /// the next argument. Quotes inside the path are not escaped.
    /// </summary>
    static string Quote(string s) { return "\"" + s.TrimEnd('\\') + "\""; }

    static void Error(string msg) {
        MessageBox.Show(msg, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
