/*
 * Drives the launcher end to end: each test copies the built app into a fresh folder, starts
 * dotnet GLeadsLauncher.dll there with TMPDIR set to a private temp folder, and judges the run by
 * the files that appear in that folder. Flag writes the auto-restart flag file before or during a
 * run, Until polls for a condition, and Ends waits for a clean launcher exit. Every started
 * process is tracked, so Dispose can kill it, and any GBusinessExtractor process, before both
 * folders are deleted.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

// Each test runs the launcher as a user does, from a fresh folder with its own TMPDIR. One class, so
// the tests run one at a time: they share the machine-wide process name GBusinessExtractor.
public class LauncherTests : IDisposable
{
    static readonly string Built = Path.Combine(AppContext.BaseDirectory, "app");
    readonly string dir = Directory.CreateTempSubdirectory("gleads-app").FullName;
    readonly string tmp = Directory.CreateTempSubdirectory("gleads-tmp").FullName;
    readonly List<Process> started = new();

    public LauncherTests()
    {
        // Copies the whole build output, so a test can delete or replace the exe without touching
        // Built.
        foreach (var f in Directory.GetFiles(Built)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
    }

    string Exe => Path.Combine(dir, "GBusinessExtractor.exe");
    string Log => Read("GLeads_Launcher.log");
    string Record => Read("GBusinessExtractor.txt");
    /// <summary>
    /// An unwritten file reads as an empty string, so polls keep waiting and asserts fail instead
    /// of throwing.
    /// </summary>
    string Read(string name) => File.Exists(Path.Combine(tmp, name)) ? File.ReadAllText(Path.Combine(tmp, name)) : "";
    void Flag(string text) => File.WriteAllText(Path.Combine(tmp, "GLeads_AutoRestart_Flag.txt"), text);

    Process Start(string file, string args = "")
    {
        var psi = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardOutput = true };
        // TMPDIR points at tmp, the folder where Log, Record and Flag read and write.
        psi.Environment["TMPDIR"] = tmp;
        psi.Environment["GBE_STUB_SECONDS"] = "2";
        var p = Process.Start(psi)!;
        started.Add(p);
        return p;
    }

    Process Launcher() => Start("dotnet", "GLeadsLauncher.dll");

    void Until(Func<bool> done, int seconds = 20)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < deadline) Thread.Sleep(100);
        // Checks once more after the deadline and shows the launcher log as the failure message.
        Assert.True(done(), Log);
    }

    void Ends(Process launcher)
    {
        Assert.True(launcher.WaitForExit(20000), Log);
        Assert.DoesNotContain("Fatal error", Log);
    }

    [Fact]
    public void LaunchesAppFromItsFolderAndEndsWithoutFlag()
    {
        var launcher = Launcher();
        Ends(launcher);
        // The start line must also name the exe inside dir; if it does not match, the group is
        // empty and the next assert fails.
        string pid = Regex.Match(Log, $@"App started: PID (\d+) at {Regex.Escape(Exe)}").Groups[1].Value;
        Assert.NotEmpty(pid);
        Assert.Contains("Launcher started", Log);
        Assert.Contains($"Process {pid} has exited.", Log);
        Assert.Contains("AutoRestart is DISABLED", Log);
        Assert.Contains("GLeads Launcher started", launcher.StandardOutput.ReadToEnd());
        Assert.Contains($"{pid} {dir}\n", Record);
    }

    [Fact]
    public void RestartsWhileFlagSaysTrueAndEndsOnOtherText()
    {
        // TRUE with a trailing newline still enables restarts; the later "yes" does not, so
        // exactly two starts are logged.
        Flag("TRUE\n");
        var launcher = Launcher();
        Until(() => Regex.Matches(Log, "App started").Count == 2);
        Flag("yes");
        Ends(launcher);
        Assert.Contains("AutoRestart is ENABLED", Log);
        Assert.Equal(2, Regex.Matches(Log, "App started").Count);
        Assert.Contains("AutoRestart is DISABLED", Log);
    }

    [Fact]
    public void RetriesWhileAppIsMissingAndLaunchesItOnceThere()
    {
        File.Delete(Exe);
        var launcher = Launcher();
        Until(() => Log.Contains($"App not found at: {Exe}") && Log.Contains("Failed to start app"));
        // The launcher must keep retrying, not exit, while the exe is absent.
        Assert.False(launcher.HasExited);
        File.Copy(Path.Combine(Built, "GBusinessExtractor.exe"), Exe);
        Until(() => Log.Contains("App started"));
        Ends(launcher);
    }

    [Fact]
    public void AttachesToRunningAppAndEndsWhenItExits()
    {
        var app = Start(Exe);
        // Waits until the app has recorded its own PID, so the launcher finds it already running.
        Until(() => Record.Contains($"{app.Id} "));
        var launcher = Launcher();
        Ends(launcher);
        Assert.True(app.HasExited);
        Assert.Contains($"Found existing process: PID {app.Id}", Log);
        Assert.DoesNotContain("App started", Log);
    }

    public void Dispose()
    {
        // Kill(true) ends each tracked process together with its child processes.
        foreach (var p in started) if (!p.HasExited) p.Kill(true);
        foreach (var p in Process.GetProcessesByName("GBusinessExtractor")) p.Kill();
        Directory.Delete(dir, true);
        Directory.Delete(tmp, true);
    }
}
