/*
 * Starts the application by running a PowerShell script that ships beside the executable. Main
 * finds the versioned runtime folder and picks a data folder. That folder sits next to the exe
 * when a portable.mode file is present, and otherwise under the user's Personal folder. Main puts
 * these paths into process environment variables and hands off to RunMireVio, which runs the
 * script in an STA runspace. Any failure, including script errors gathered from the error stream,
 * reaches WriteCrashLog, which writes a startup log, and then a message box shows the error and
 * the log path.
 */
using System;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Management.Automation;

namespace ProjectMireVio
{
    internal static class Program
    {
        /// <summary>
        /// Picks the Runtime subfolder, so the exe only loads scripts stored under this exact
        /// value; it is also passed to the script and written into crash logs.
        /// </summary>
        private const string ProductVersion = "1.41.0";

        [STAThread]
        private static void Main()
        {
            // Declared outside the try so the catch can pass it to the crash log; if the failure
            // comes before it is assigned, the log says "not initialised".
            string runtimeRoot = null;
            try
            {
                string exePath = Assembly.GetExecutingAssembly().Location;
                string installRoot = Path.GetDirectoryName(exePath);
                runtimeRoot = Path.Combine(installRoot, "Runtime", ProductVersion);
                string scriptPath = Path.Combine(runtimeRoot, "MireVio.ps1");

                if (!File.Exists(scriptPath))
                {
                    throw new FileNotFoundException("MireVio runtime files were not found. Keep the Runtime folder beside MireVio.exe when copying or deploying the application.", scriptPath);
                }

                bool isPortable = File.Exists(Path.Combine(installRoot, "portable.mode"));
                string deploymentMode = isPortable ? "Portable" : "Standard";
                string dataRoot = isPortable
                    ? Path.Combine(installRoot, "Data")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MireVio");
                // Nothing happens if the folder already exists, so this is safe on every start.
                Directory.CreateDirectory(dataRoot);

                // Process-scope variables are visible to the runspace, which runs in this same
                // process, so the script reads its paths and mode from these.
                Environment.SetEnvironmentVariable("MIREVIO_HOST_EXE", exePath, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("MIREVIO_PACKAGED", "1", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("MIREVIO_VERSION", ProductVersion, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("MIREVIO_RUNTIME_ROOT", runtimeRoot, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("MIREVIO_INSTALL_ROOT", installRoot, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("MIREVIO_DEPLOYMENT_MODE", deploymentMode, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("MIREVIO_DATA_ROOT", dataRoot, EnvironmentVariableTarget.Process);

                RunMireVio(scriptPath, runtimeRoot);
            }
            catch (Exception ex)
            {
                string crashLog = WriteCrashLog(ex, runtimeRoot);
                MessageBox.Show(
                    "Project MireVio could not start.\r\n\r\n" + ex.Message + (string.IsNullOrWhiteSpace(crashLog) ? "" : "\r\n\r\nDiagnostic log:\r\n" + crashLog),
                    "Project MireVio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private static void RunMireVio(string scriptPath, string runtimeRoot)
        {
            InitialSessionState state = InitialSessionState.CreateDefault();

            using (Runspace runspace = RunspaceFactory.CreateRunspace(state))
            {
                // STA with ReuseThread runs every invocation on one single-threaded apartment
                // thread, which Windows Forms or WPF code in the script needs.
                runspace.ApartmentState = System.Threading.ApartmentState.STA;
                runspace.ThreadOptions = PSThreadOptions.ReuseThread;
                runspace.Open();
                // Relative paths in the script then resolve against the runtime folder rather than
                // the process working directory.
                runspace.SessionStateProxy.Path.SetLocation(runtimeRoot);

                using (PowerShell pipeline = PowerShell.Create())
                {
                    pipeline.Runspace = runspace;
                    string script = File.ReadAllText(scriptPath);
                    pipeline.AddScript(script);
                    // Invoke blocks until the script finishes; terminating errors throw from here
                    // straight to Main's handler.
                    pipeline.Invoke();

                    // Non-terminating errors do not throw from Invoke, so they are joined one
                    // record per line and rethrown, making them reach the crash log and message
                    // box.
                    if (pipeline.HadErrors)
                    {
                        StringBuilder errors = new StringBuilder();
                        foreach (ErrorRecord err in pipeline.Streams.Error)
                        {
                            errors.AppendLine(err.ToString());
                        }
                        throw new InvalidOperationException(errors.ToString().Trim());
                    }
                }
            }
        }

        private static string WriteCrashLog(Exception ex, string runtimeRoot)
        {
            try
            {
                // Recomputes the roots instead of reading the environment variables, so logging
                // still works when Main failed before setting them.
                string installRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                bool isPortable = File.Exists(Path.Combine(installRoot, "portable.mode"));
                string dataRoot = isPortable ? Path.Combine(installRoot, "Data") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MireVio");
                string logsRoot = Path.Combine(dataRoot, "Logs");
                Directory.CreateDirectory(logsRoot);
                // Second-resolution timestamp in the name keeps logs from separate starts apart.
                string path = Path.Combine(logsRoot, "startup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                File.WriteAllText(path, "Project MireVio " + ProductVersion + Environment.NewLine + "Runtime: " + (runtimeRoot ?? "not initialised") + Environment.NewLine + "Time: " + DateTime.Now.ToString("o") + Environment.NewLine + Environment.NewLine + ex.ToString());
                return path;
            }
            catch
            {
                return null;
            }
        }
    }
}
