using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// Runs the built Launcher.exe under Mono in a fresh folder laid out like a user's game folder,
// with the stand-in runtime from stubs/ as runtime/ac4.exe.
public class LauncherTests : IDisposable {
    readonly string folder = Directory.CreateTempSubdirectory("launcher").FullName;

    public LauncherTests() {
        // Single throws unless the test assembly carries exactly one LauncherDir metadata entry.
        string built = typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "LauncherDir").Value;
        foreach (string file in new[] { "Launcher.exe", "runtime/ac4.exe" }) {
            Write(file); // makes its folder; the copy then replaces it
            File.Copy(Path.Combine(built, file), Path.Combine(folder, file), true);
        }
    }

    public void Dispose() { Directory.Delete(folder, true); }

    void Write(string file) {
        string path = Path.Combine(folder, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "disc");
    }

    (int code, string log) Run(params string[] args) {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = folder };
        psi.ArgumentList.Add(Path.Combine(folder, "Launcher.exe"));
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        // This variable sits in the launcher's own environment, so its absence from the log shows
        // the launcher does not pass it on to the runtime.
        psi.Environment["PS2_FROM_TEST"] = "stale";
        using var p = Process.Start(psi);
        if (!p.WaitForExit(60000)) {
            p.Kill();
            Assert.Fail("the launcher did not exit (a message box is open)");
        }
        return (p.ExitCode, File.ReadAllText(Path.Combine(folder, "last-play.log")));
    }

    string Disc(params string[] args) {
        var (code, log) = Run(args);
        Assert.Equal(0, code);
        // Example: from "--data X/runtime --disc X/game.iso --vblanks 0", splitting at " --disc "
        // and then at " --vblanks" leaves "X/game.iso".
        return log.Split(" --disc ")[1].Split(" --vblanks")[0];
    }

    [Fact]
    public void LaunchStartsTheRuntimeWithItsArgumentsAndCleanEnvironmentAndLogsBothStreams() {
        Write("game.iso");
        // The old log holds "disc", so the StartsWith check shows the launcher replaced it.
        Write("last-play.log");
        var (code, log) = Run();
        Assert.Equal(0, code);
        Assert.StartsWith("--data ", log);
        Assert.Contains($"--data {folder}/runtime --disc {folder}/game.iso --vblanks 0 --watchdog 0", log);
        Assert.Contains($"PS2_SHADER_DIR={folder}/runtime/shaders", log);
        Assert.Contains($"PS2_SAVE_DIR={folder}/saves", log);
        Assert.DoesNotContain("PS2_FROM_TEST", log);
        Assert.Contains("stand-in runtime: no game is run", log);
        // 0xEF would be the first byte of a UTF-8 byte order mark.
        Assert.NotEqual(0xEF, File.ReadAllBytes(Path.Combine(folder, "last-play.log"))[0]);
    }

    [Fact]
    public void DiscSearchTakesDroppedPathThenGameIsoThenGameFolderThenFirstIsoByName() {
        Write("B.iso");
        Write("a.iso");
        Write("game/SYSTEM.CNF");
        Write("game.iso");
        Write("dropped/SYSTEM.CNF");
        Assert.Equal(Path.Combine(folder, "dropped"), Disc("dropped"));
        Assert.Equal(Path.Combine(folder, "game.iso"), Disc());
        // Deleting each winner exposes the next choice. a.iso must beat B.iso, which plain
        // code-point order would not give, since 'B' sorts before 'a'.
        File.Delete(Path.Combine(folder, "game.iso"));
        Assert.Equal(Path.Combine(folder, "game"), Disc());
        File.Delete(Path.Combine(folder, "game/SYSTEM.CNF"));
        Assert.Equal(Path.Combine(folder, "a.iso"), Disc());
    }
}
