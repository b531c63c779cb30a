/*
 * Tests run the built updater as a separate dotnet process, either with a manifest JSON path or
 * with "--self-update" and its paths. Each test gets a root folder holding an app folder, a temp
 * folder of new files, and a shell-script app whose only effect is a "ran" marker in root. Helpers
 * write the manifest, start the updater with a 90-second limit while capturing stdout, and poll
 * for the marker. The tests check exit codes 0, 1 and 2, copied or restored file contents, temp
 * cleanup, the killing of a lingering app process, and waiting on a locked self-update target.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using Xunit;

namespace Updater.Tests;

/// <summary>
/// Runs the built updater as its users do, "dotnet Updater.dll args", each test in a temp folder of
/// its own. All tests sit in this one class, so they run one after another: every run rewrites the
/// same FlowUpdater.log beside Updater.dll.
/// </summary>
[SupportedOSPlatform("linux")]  // the app is a shell script; the running app a copy of /bin/sleep
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Run passes this assembly's path to dotnet, and the first test reads FlowUpdater.log from its
    /// folder.
    /// </summary>
    private static readonly string UpdaterDll = typeof(UpdateManifest).Assembly.Location;

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own root; field initializers run
    /// before the constructor, which builds on root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("flow-updater-test-").FullName;
    private readonly string appDir;
    private readonly string tempDir;
    /// <summary>
    /// Eight hex characters from a new GUID keep this name apart from other processes, which
    /// matters because the kill test starts a process under it.
    /// </summary>
    private readonly string appName = "flow" + Guid.NewGuid().ToString("N")[..8];
    private readonly string appScript;

    public UpdaterTests()
    {
        appDir = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        tempDir = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName;
        // The app the updater restarts: it leaves a marker file behind.
        appScript = Path.Combine(appDir, appName + ".sh");
        // The marker goes to root, not appDir, so replacing app files cannot remove it.
        File.WriteAllText(appScript, $"#!/bin/sh\necho ran > '{root}/ran'\n");
        // Without the execute bit the script could not be started directly.
        File.SetUnixFileMode(appScript, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Recursive delete also removes the manifest, the marker and any sleep copy.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    private static string Write(string path, string text)
    {
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Every call overwrites root/manifest.json, so a test can hold only one manifest at a time.
    /// </summary>
    private string Manifest(params UpdateFileInfo[] files) => Write(Path.Combine(root, "manifest.json"),
        JsonSerializer.Serialize(new UpdateManifest
        {
            Version = "2.0",
            AppDirectory = appDir,
            TempDirectory = tempDir,
            AppExecutable = appScript,
            Files = files.ToList()
        }));

    /// <summary>
    /// FileName is set apart from TargetPath, so two entries may share a FileName while pointing at
    /// different folders.
    /// </summary>
    private UpdateFileInfo Entry(string source, string fileName, string target) =>
        new() { SourcePath = Path.Combine(tempDir, source), FileName = fileName, TargetPath = Path.Combine(appDir, target) };

    private async Task<(int code, string output)> Run(params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        startInfo.ArgumentList.Add(UpdaterDll);
        args.ToList().ForEach(startInfo.ArgumentList.Add);
        startInfo.Environment["TMPDIR"] = root;  // FlowUpdater_started.txt goes here
        using var process = Process.Start(startInfo)!;
        // Reading starts before the wait so a full stdout pipe cannot stall the child while
        // nothing drains it.
        var output = process.StandardOutput.ReadToEndAsync();
        // Past 90 seconds the token cancels the wait with an exception, which fails the test.
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(90)).Token);
        return (process.ExitCode, await output);
    }

    private bool AppRan()
    {
        var marker = Path.Combine(root, "ran");
        // Up to 50 polls of 100 ms, about five seconds, since the updater starts the app and the
        // marker may appear after the updater exits.
        for (var i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
        return File.Exists(marker);
    }

    private string Read(string path) => File.ReadAllText(Path.Combine(appDir, path));

    [Fact]
    public async Task UpdateCopiesFilesCleansUpAndRestartsApp()
    {
        Write(Path.Combine(tempDir, "a.new"), "new a");
        Write(Path.Combine(tempDir, "b.new"), "new b");
        Write(Path.Combine(appDir, "a.txt"), "old a");
        var manifest = Manifest(Entry("a.new", "a.txt", "a.txt"), Entry("b.new", "b.txt", "sub/b.txt"));

        var (code, _) = await Run(manifest);

        Assert.Equal(0, code);
        Assert.Equal("new a", Read("a.txt"));
        Assert.Equal("new b", Read("sub/b.txt"));
        Assert.False(Directory.Exists(tempDir));
        Assert.True(AppRan());
        var log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(UpdaterDll)!, "FlowUpdater.log"));
        Assert.Contains(manifest, log);
        // The log must name the manifest path and report both files as done.
        Assert.Contains("2/2", log);
    }

    [Fact]
    public async Task UpdateKillsAppStillRunningAfterThirtySeconds()
    {
        // A process of the app's name that will not exit by itself.
        var sleepCopy = Path.Combine(root, appName);
        // The copied binary is named appName, so the sleeping process carries the app's name.
        File.Copy("/bin/sleep", sleepCopy);
        using var app = Process.Start(sleepCopy, "600");
        Write(Path.Combine(tempDir, "a.new"), "new a");
        var watch = Stopwatch.StartNew();

        var (code, output) = await Run(Manifest(Entry("a.new", "a.txt", "a.txt")));

        // The updater must wait about 30 seconds before killing; 29 allows for timer slack and 60
        // for dotnet startup.
        Assert.InRange(watch.Elapsed.TotalSeconds, 29, 60);
        Assert.Contains($"PID {app.Id}", output);
        // The process ends within five seconds of the updater's return only if it was killed.
        Assert.True(app.WaitForExit(5000));
        Assert.Equal(0, code);
        Assert.Equal("new a", Read("a.txt"));
    }

    [Fact]
    public async Task FailedFileGivesExitTwoAndIsRestoredFromBackup()
    {
        Write(Path.Combine(tempDir, "b.new"), "new fr");
        Write(Path.Combine(appDir, "a.txt"), "root a");
        Directory.CreateDirectory(Path.Combine(appDir, "de"));
        Directory.CreateDirectory(Path.Combine(appDir, "fr"));
        Write(Path.Combine(appDir, "de/a.txt"), "old de");
        Write(Path.Combine(appDir, "fr/a.txt"), "old fr");
        // a.txt in the app root is in no entry and must stay as it was.
        var manifest = Manifest(Entry("a.new", "a.txt", "de/a.txt"), Entry("b.new", "a.txt", "fr/a.txt"));

        // The first entry's source is in use, so its copy fails after its target was backed up.
        using var inUse = File.Open(Write(Path.Combine(tempDir, "a.new"), "new de"), FileMode.Open, FileAccess.Read, FileShare.None);

        var (code, output) = await Run(manifest);

        // Exit 2 still requires the second entry applied, the first restored and the app
        // restarted.
        Assert.Equal(2, code);
        Assert.Contains("a.txt 복원됨", output);
        Assert.Equal("old de", Read("de/a.txt"));
        Assert.Equal("new fr", Read("fr/a.txt"));
        Assert.Equal("root a", Read("a.txt"));
        Assert.True(AppRan());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("missing")]
    [InlineData("null")]
    [InlineData("{ \"Files\": [")]
    public async Task BadInvocationGivesExitOne(string? manifestText)
    {
        // null passes no argument, "missing" names an absent file, and the rest become file
        // contents: a JSON null and truncated JSON.
        var path = Path.Combine(root, "manifest.json");
        if (manifestText != null && manifestText != "missing") Write(path, manifestText);

        var (code, _) = manifestText == null ? await Run() : await Run(path);

        Assert.Equal(1, code);
    }

    [Fact]
    public async Task SelfUpdateWaitsForLockThenReplacesTarget()
    {
        var newUpdater = Write(Path.Combine(tempDir, "Updater.new"), "new updater");
        var target = Write(Path.Combine(appDir, "Updater"), "old updater");

        Task<(int code, string output)> run;
        // The updater starts while the target is held exclusively for two seconds, so it must wait
        // and say so in its output.
        using (File.Open(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            run = Run("--self-update", newUpdater, target, appScript);
            await Task.Delay(2000);
        }
        var (code, output) = await run;

        Assert.Equal(0, code);
        Assert.Contains("대기 중", output);
        Assert.Equal("new updater", Read("Updater"));
        Assert.False(File.Exists(newUpdater));
        Assert.True(AppRan());

        // The first run consumed newUpdater, so the same arguments now give exit 1.
        Assert.Equal(1, (await Run("--self-update", newUpdater, target, appScript)).code);
    }
}
