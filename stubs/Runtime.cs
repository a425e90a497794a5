// Stand-in for the game runtime (runtime/ac4.exe), a host program that is not rebuilt here.
// It prints the arguments and the PS2_* variables it was given to stdout and one line to
// stderr, then exits 0 when --disc names a non-empty file or a folder holding SYSTEM.CNF.
using System;
using System.Collections;
using System.IO;

static class Runtime {
    static int Main(string[] args) {
        Console.WriteLine(string.Join(" ", args));
        foreach (DictionaryEntry e in Environment.GetEnvironmentVariables()) {
            if (((string)e.Key).StartsWith("PS2_")) Console.WriteLine(e.Key + "=" + e.Value);
        }
        Console.Error.WriteLine("stand-in runtime: no game is run");

        int at = Array.IndexOf(args, "--disc");
        string disc = at >= 0 && at + 1 < args.Length ? args[at + 1] : "";
        if ((File.Exists(disc) && new FileInfo(disc).Length > 0) ||
            File.Exists(Path.Combine(disc, "SYSTEM.CNF")))
            return 0;
        Console.Error.WriteLine("not a disc: " + disc);
        return 3;
    }
}
