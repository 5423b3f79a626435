/*
 * These tests run the built launcher as a child Mono process, and each test gets a private temp
 * folder holding the install root, log, registry files and feeds. Feed builds a feed folder with
 * the make-feed script. Launcher clears the log and runs a launcher exe through Start, which
 * points it at root, feed, log, registry and temp via environment variables and returns its exit
 * code. Install chains a feed with a first run of the built exe. Assertions then read the log
 * lines and the files left in the root.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

namespace Embertide.Tests;

/// <summary>Runs the built launcher under Mono in its quiet mode (EMBERTIDE_QUIET), each test
/// with its own install root, feeds from stubs/make-feed, registry and temp folder.</summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Walks up parent folders from the test binaries until it finds the one holding
    /// EmbertideLauncher.csproj.
    /// </summary>
    static readonly string Repo = FindRepo();
    static readonly string Built = Path.Combine(Repo, "bin", "Debug", "net48", "EmbertideLauncher.exe");

    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own folder, and
    /// Dispose deletes it afterwards.
    /// </summary>
    readonly string Temp = Directory.CreateTempSubdirectory("embertide-").FullName;
    string Root => Path.Combine(Temp, "root");
    string Installed => Path.Combine(Root, "EmbertideLauncher.exe");
    string LogFile => Path.Combine(Temp, "log.txt");
    /// <summary>
    /// Nothing here creates this folder, so passing it as the feed gives the launcher a feed path
    /// that doesn't exist; the tests use that as the offline case.
    /// </summary>
    string NoFeed => Path.Combine(Temp, "no-feed");

    static string FindRepo()
    {
        string Dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Dir, "EmbertideLauncher.csproj"))) Dir = Path.GetDirectoryName(Dir)!;
        return Dir;
    }

    public void Dispose() => Directory.Delete(Temp, true);

    string Feed(string Version, bool WithLauncher = false)
    {
        string Dir = Path.Combine(Temp, "feed-" + Version);
        // The folder name includes the version so feeds for two versions can coexist in one test.
        // An empty third argument means the feed has no launcher, and a nonzero script exit fails
        // the test.
        Assert.Equal(0, Start("bash", new[] { Path.Combine(Repo, "stubs", "make-feed"), Version, Dir, WithLauncher ? Built : "" }));
        return Dir;
    }

    int Start(string File, string[] Args, string? FeedDir = null)
    {
        ProcessStartInfo Info = new ProcessStartInfo(File, Args);
        Info.Environment["EMBERTIDE_QUIET"] = LogFile;
        Info.Environment["EMBERTIDE_ROOT"] = Root;
        Info.Environment["EMBERTIDE_FEED"] = FeedDir ?? NoFeed;
        // Keeps registry values written by the launcher or the VC installer inside this test's
        // folder.
        Info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Temp, "registry");
        Info.Environment["TMPDIR"] = Temp;
        // The stubs folder comes first on PATH, so commands found there win over the system ones.
        Info.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using Process P = Process.Start(Info)!;
        // The wait is 120000 ms, or two minutes, before the test fails.
        Assert.True(P.WaitForExit(120000), File + " did not exit");
        return P.ExitCode;
    }

    /// <summary>Runs a launcher under Mono with a fresh log; returns its exit code.</summary>
    int Launcher(string Exe, string FeedDir, params string[] Args)
    {
        // Clearing the log makes Log show only this run's lines.
        File.Delete(LogFile);
        return Start("mono", new[] { Exe }.Concat(Args).ToArray(), FeedDir);
    }

    /// <summary>
    /// Gives an empty array when the run wrote no log.
    /// </summary>
    string[] Log => File.Exists(LogFile) ? File.ReadAllLines(LogFile) : new string[0];

    string Install(string Version)
    {
        string FeedDir = Feed(Version);
        // The first run uses the built exe and leaves its copy at Installed, which later runs
        // start.
        Assert.Equal(0, Launcher(Built, FeedDir));
        return FeedDir;
    }

    [Fact]
    public void InstallPutsLauncherVersionAndGameIntoRootAndStartsGame()
    {
        Assert.Equal(0, Launcher(Built, Feed("1.0")));
        Assert.True(File.Exists(Installed));
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(Root, "version.txt")).Trim());
        Assert.True(File.Exists(Path.Combine(Root, "Game", "Embertide.exe")));
        Assert.Contains("Instalacja Tidary: ok", Log);
        Assert.Contains("start " + Path.Combine(Root, "Game", "Embertide.exe"), Log);
    }

    [Fact]
    public void LaunchStartsGameWithoutUpdateWhenUpToDateOrOffline()
    {
        string FeedDir = Install("1.0");
        // The same no-update check must pass with the matching feed and with no feed.
        foreach (string Dir in new[] { FeedDir, NoFeed })
        {
            Assert.Equal(0, Launcher(Installed, Dir));
            Assert.DoesNotContain(Log, L => L.Contains("wymagana aktualizacja"));
            Assert.Contains(Log, L => L.StartsWith("start "));
        }
    }

    [Fact]
    public void UpdateSwapsGameVersionAndLauncher()
    {
        Install("1.0");
        // This marker file shows the update replaces the Game folder rather than merging into it.
        File.WriteAllText(Path.Combine(Root, "Game", "from-1.0.txt"), "");
        Assert.Equal(0, Launcher(Installed, Feed("2.0", WithLauncher: true)));
        Assert.Contains(Log, L => L.Contains("wymagana aktualizacja"));
        Assert.Contains("Aktualizacja do 2.0: ok", Log);
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(Root, "version.txt")).Trim());
        Assert.False(File.Exists(Path.Combine(Root, "Game", "from-1.0.txt")));
        Assert.True(File.Exists(Path.Combine(Root, "Game", "Embertide.exe")));
        Assert.False(Directory.Exists(Path.Combine(Root, "Game.new")));
        Assert.False(Directory.Exists(Path.Combine(Root, "Game.old")));
        // The previous launcher is kept as .old right after the update, and the next run at 159
        // removes it.
        Assert.True(File.Exists(Installed + ".old"));
        Assert.True(File.Exists(Installed));

        Assert.Equal(0, Launcher(Installed, NoFeed));
        Assert.False(File.Exists(Installed + ".old"));
    }

    [Fact]
    public void UninstallRemovesGameAndRoot()
    {
        string FeedDir = Install("1.0");
        Assert.Equal(0, Launcher(Installed, FeedDir, "/uninstall"));
        Assert.False(Directory.Exists(Path.Combine(Root, "Game")));
        Assert.False(File.Exists(Path.Combine(Root, "version.txt")));
        // cmd.exe removes the root once the launcher has exited
        for (int I = 0; I < 100 && Directory.Exists(Root); I++) Thread.Sleep(100);
        Assert.False(Directory.Exists(Root));
    }

    [Fact]
    public void VcRuntimeIsMissingUntilShippedInstallerHasRun()
    {
        string FeedDir = Install("1.0");
        Assert.Contains("vc runtime missing or old, installer found", Log);

        // Runs the shipped redist directly, which writes the runtime version into this test's
        // registry.
        Assert.Equal(0, Start("mono", new[] { Path.Combine(Root, "Game", "Redist", "vc_redist.x64.exe"), "/install", "/passive", "/norestart" }));
        Assert.Equal(0, Launcher(Installed, FeedDir));
        // The backreference \1 demands that the installed and shipped versions match exactly, e.g.
        // "vc runtime 14.40.33810, shipped 14.40.33810".
        Assert.Contains(Log, L => Regex.IsMatch(L, @"^vc runtime (\d+\.\d+\.\d+), shipped \1$"));
        Assert.DoesNotContain(Log, L => L.Contains("missing"));
    }

    [Fact]
    public void FirstRunFailsWithoutGameInZipOrWithoutFeed()
    {
        string FeedDir = Feed("1.0");
        string Zip = Path.Combine(FeedDir, "Embertide.zip");
        File.Delete(Zip);
        // Rebuilds the zip with only version.txt, so the package has no game.
        using (ZipArchive Archive = ZipFile.Open(Zip, ZipArchiveMode.Create))
            using (StreamWriter W = new StreamWriter(Archive.CreateEntry("version.txt").Open())) W.Write("1.0");
        Assert.Equal(1, Launcher(Built, FeedDir));
        Assert.Contains(Log, L => L.Contains("Pobrana paczka nie zawiera gry."));

        // With neither a feed nor an install, the run must fail with code 1.
        Assert.Equal(1, Launcher(Built, NoFeed));
    }

    [Fact]
    public void VersionWithPrefixComparesByNumbers()
    {
        Install("1.9");
        // As strings "1.10" sorts before "1.9", but as numbers 10 is greater than 9, so an update
        // is expected despite the "v" prefix.
        Assert.Equal(0, Launcher(Installed, Feed("v1.10")));
        Assert.Contains(Log, L => L.Contains("wymagana aktualizacja"));
        Assert.Equal("v1.10", File.ReadAllText(Path.Combine(Root, "version.txt")).Trim());
    }
}
