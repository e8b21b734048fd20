// Stand-in for the Windows PowerShell 5.1 engine (System.Management.Automation), which no net48 build serves off Windows.
// It holds only the members the Project MireVio launcher calls and hands the script to PowerShell 7 (pwsh):
// the script runs in the runspace's location, and the errors it writes come back as ErrorRecords.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace System.Management.Automation
{
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }

    public class ErrorRecord
    {
        private readonly string message;
        public ErrorRecord(string message) { this.message = message; }
        public override string ToString() { return message; }
    }

    public sealed class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly List<string> scripts = new List<string>();
        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public bool HadErrors { get; private set; }

        public static PowerShell Create() { return new PowerShell(); }

        public PowerShell AddScript(string script) { scripts.Add(script); return this; }

        public void Invoke()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mirevio-pwsh-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string script = Path.Combine(folder, "script.ps1"), host = Path.Combine(folder, "host.ps1");
                File.WriteAllText(script, string.Join(Environment.NewLine, scripts));
                // Runs the script and marks each error it writes (or throws) on a line of its own.
                File.WriteAllText(host, "param($Script)\n$ProgressPreference = 'SilentlyContinue'\ntry { & { . $Script } 2>&1 | ForEach-Object { if ($_ -is [System.Management.Automation.ErrorRecord]) { '::error::' + ($_.ToString() -replace '\\r?\\n', ' ') } else { $_ | Out-String -Stream } } }\ncatch { '::error::' + ($_.ToString() -replace '\\r?\\n', ' ') }\n");
                ProcessStartInfo start = new ProcessStartInfo(Pwsh(), "-NoLogo -NoProfile -NonInteractive -File \"" + host + "\" \"" + script + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Runspace == null ? Environment.CurrentDirectory : Runspace.Location };
                using (Process process = Process.Start(start))
                {
                    for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                        if (line.StartsWith("::error::", StringComparison.Ordinal)) Streams.Error.Add(new ErrorRecord(line.Substring(9)));
                        else Console.WriteLine(line);
                    process.WaitForExit();
                    if (process.ExitCode != 0 && Streams.Error.Count == 0) Streams.Error.Add(new ErrorRecord("PowerShell exited with code " + process.ExitCode + "."));
                }
                HadErrors = Streams.Error.Count > 0;
            }
            finally { Directory.Delete(folder, true); }
        }

        private static string Pwsh()
        {
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (folder.Length > 0 && File.Exists(Path.Combine(folder, "pwsh"))) return Path.Combine(folder, "pwsh");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "pwsh");
        }

        public void Dispose() { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public sealed class InitialSessionState
    {
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState state) { return new Runspace(); }
    }

    public sealed class Runspace : IDisposable
    {
        internal string Location = Environment.CurrentDirectory;
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public SessionStateProxy SessionStateProxy { get; }

        internal Runspace() { SessionStateProxy = new SessionStateProxy(this); }

        public void Open() { }

        public void Dispose() { }
    }

    public sealed class SessionStateProxy
    {
        public PathIntrinsics Path { get; }
        internal SessionStateProxy(Runspace runspace) { Path = new PathIntrinsics(runspace); }
    }

    public sealed class PathIntrinsics
    {
        private readonly Runspace runspace;
        internal PathIntrinsics(Runspace runspace) { this.runspace = runspace; }

        public void SetLocation(string path)
        {
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Cannot find path '" + path + "' because it does not exist.");
            runspace.Location = System.IO.Path.GetFullPath(path);
        }
    }
}
