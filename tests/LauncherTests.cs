using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The Project MireVio launcher (MireVio.exe), run from a copy of its build output as a user would start it.
public sealed class LauncherTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "mirevio-launcher-" + Guid.NewGuid().ToString("N"));
    private readonly string install, runtime, home;

    public LauncherTests()
    {
        string built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "out-launcher"));
        install = Path.Combine(root, "MireVio");
        home = Path.Combine(root, "home");
        runtime = Path.Combine(install, "Runtime", "1.41.0");
        Directory.CreateDirectory(home);
        foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(install, file.Substring(built.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    public void Dispose() { Directory.Delete(root, true); }

    // Starts the launcher; it ends by itself on success, and waits at its message on a failure, once its log is written.
    private void Launch(Func<bool> done)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(install, "MireVio.exe") + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        using (Process launcher = Process.Start(start))
        {
            for (var watch = Stopwatch.StartNew(); !done() && !launcher.HasExited && watch.Elapsed < TimeSpan.FromSeconds(60);) Thread.Sleep(200);
            if (!launcher.HasExited) launcher.Kill();
        }
        Assert.True(done());
    }

    [Fact]
    public void StandardStartRecordsTheStartInTheUsersData()
    {
        string log = Path.Combine(home, "MireVio", "Logs", "starts.log");
        Launch(() => File.Exists(log) && File.ReadAllText(log).Contains(Environment.NewLine));
        Assert.Contains("version=1.41.0 mode=Standard install=" + install, File.ReadAllText(log));
    }

    [Fact]
    public void PortableStartRunsTheScriptInItsRuntimeFolderWithTheLaunchersSettings()
    {
        File.WriteAllText(Path.Combine(install, "portable.mode"), "");
        File.WriteAllText(Path.Combine(runtime, "MireVio.ps1"), "Get-ChildItem env:MIREVIO_* | ForEach-Object { $_.Name + '=' + $_.Value } | Set-Content ../../Data/seen.txt; 'LOCATION=' + (Get-Location).Path | Add-Content ../../Data/seen.txt");
        string seen = Path.Combine(install, "Data", "seen.txt");
        Launch(() => File.Exists(seen) && File.ReadAllText(seen).Contains("LOCATION="));
        string[] lines = File.ReadAllLines(seen);
        foreach (string expected in new[] { "MIREVIO_HOST_EXE=" + Path.Combine(install, "MireVio.exe"), "MIREVIO_PACKAGED=1", "MIREVIO_VERSION=1.41.0", "MIREVIO_RUNTIME_ROOT=" + runtime,
            "MIREVIO_INSTALL_ROOT=" + install, "MIREVIO_DEPLOYMENT_MODE=Portable", "MIREVIO_DATA_ROOT=" + Path.Combine(install, "Data"), "LOCATION=" + runtime })
            Assert.Contains(expected, lines);
    }

    [Theory]
    [InlineData("missing runtime", "MireVio runtime files were not found.")]
    [InlineData("failing script", "The runtime could not load its settings.")]
    public void FailedStartWritesAStartupLogNamingTheCause(string fault, string cause)
    {
        File.WriteAllText(Path.Combine(install, "portable.mode"), "");
        if (fault == "missing runtime") Directory.Delete(Path.Combine(install, "Runtime"), true);
        else File.WriteAllText(Path.Combine(runtime, "MireVio.ps1"), "Write-Error 'The runtime could not load its settings.'");
        string logs = Path.Combine(install, "Data", "Logs");
        Launch(() => Directory.Exists(logs) && Directory.GetFiles(logs, "startup-*.log").Any(file => new FileInfo(file).Length > 0));
        string log = File.ReadAllText(Directory.GetFiles(logs, "startup-*.log").Single());
        Assert.StartsWith("Project MireVio 1.41.0", log);
        Assert.Contains(cause, log);
    }
}
