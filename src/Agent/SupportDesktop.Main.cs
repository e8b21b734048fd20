using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static partial class SupportDesktop
{
    internal static readonly Icon BrandIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

    internal static readonly Dictionary<string, ushort> keyCodes = new Dictionary<string, ushort>
    {
        { "Enter", 0x0D }, { "Backspace", 0x08 }, { "Tab", 0x09 }, { "Escape", 0x1B }, { "Delete", 0x2E }, { "Insert", 0x2D },
        { "Home", 0x24 }, { "End", 0x23 }, { "PageUp", 0x21 }, { "Prior", 0x21 }, { "PageDown", 0x22 }, { "Next", 0x22 }, { "Left", 0x25 }, { "Up", 0x26 }, { "Right", 0x27 }, { "Down", 0x28 },
        { "F1", 0x70 }, { "F2", 0x71 }, { "F3", 0x72 }, { "F4", 0x73 }, { "F5", 0x74 }, { "F6", 0x75 }, { "F7", 0x76 }, { "F8", 0x77 }, { "F9", 0x78 }, { "F10", 0x79 }, { "F11", 0x7A }, { "F12", 0x7B }
    };

    internal static string DataDirectory
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MireVioAgent"); }
    }

    internal static string AttendedPausePath { get { return Path.Combine(DataDirectory, "attended-paused"); } }

    internal static long Now { get { return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency; } }

    internal static bool AttendedEnabled
    {
        get
        {
            AdminSupportPolicy policy = AdminSupportPolicy.Read(DataDirectory);
            return policy != null ? policy.Requests : !File.Exists(AttendedPausePath);
        }
    }

    internal static bool UnattendedEnabled
    {
        get
        {
            AdminSupportPolicy policy = AdminSupportPolicy.Read(DataDirectory);
            if (policy != null) return policy.Unattended;
            try
            {
                Dictionary<string, object> identity = ReadFile(Path.Combine(DataDirectory, "identity.json"));
                Dictionary<string, object> approval = ReadFile(Path.Combine(DataDirectory, "unattended-policy.json"));
                return Field(identity, "id").Length > 0 && Field(approval, "deviceId") == Field(identity, "id") && Field(approval, "endpoint") == Field(identity, "endpoint");
            }
            catch (IOException) { return false; }
            catch (ArgumentException) { return false; }
        }
    }

    internal static void SetUnattended(bool enabled)
    {
        AdminSupportPolicy.RequireUnmanaged(DataDirectory);
        Dictionary<string, object> identity = ReadFile(Path.Combine(DataDirectory, "identity.json"));
        if (!enabled) FileAccessPolicy.Apply(DataDirectory, identity, false, false, null);
        else File.WriteAllText(Path.Combine(DataDirectory, "unattended-policy.json"), new JavaScriptSerializer().Serialize(new { deviceId = Field(identity, "id"), endpoint = Field(identity, "endpoint"), approvedAt = DateTimeOffset.UtcNow.ToString("o") }));
    }

    internal static string ApprovedFileRoot()
    {
        try
        {
            string root;
            return UnattendedEnabled && FileAccessPolicy.TryLoad(DataDirectory, ReadFile(Path.Combine(DataDirectory, "identity.json")), WindowsIdentity.GetCurrent().User.Value, out root) ? root : null;
        }
        catch (Exception) { return null; }
    }

    internal static void ConfigureFileAccess(bool revoke)
    {
        try
        {
            if (revoke) { FileAccessPolicy.Revoke(DataDirectory); return; }
            if (!UnattendedEnabled) throw new IOException("Allow pre-authorised access before approving a file folder.");
            using (FolderBrowserDialog chooser = new FolderBrowserDialog { Description = "Choose the local folder approved for unattended file operations" })
                if (chooser.ShowDialog() == DialogResult.OK)
                    FileAccessPolicy.Save(DataDirectory, ReadFile(Path.Combine(DataDirectory, "identity.json")), chooser.SelectedPath);
        }
        catch (Exception error) { MessageBox.Show(error.Message, "MireVio - File access", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    internal static string SessionPath(string session) { return "/sessions/" + Uri.EscapeDataString(session); }

    internal static ComboBox ChoiceBox(string[] items)
    {
        ComboBox choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        choice.Items.AddRange(items);
        choice.SelectedIndex = 0;
        return choice;
    }

    internal static Dictionary<string, object> ReadFile(string path)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) ?? new Dictionary<string, object>();
    }

    internal static string Field(Dictionary<string, object> d, string key)
    {
        object value;
        return d != null && d.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
    }

    internal static long Number(Dictionary<string, object> d, string key, long fallback = 0)
    {
        object value;
        if (d == null || !d.TryGetValue(key, out value) || value == null) return fallback;
        try { return Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        catch (FormatException) { return fallback; }
        catch (InvalidCastException) { return fallback; }
        catch (OverflowException) { return fallback; }
    }

    internal static bool Flag(Dictionary<string, object> d, string key)
    {
        object value;
        return d != null && d.TryGetValue(key, out value) && value is bool && (bool)value;
    }

    internal static Dictionary<string, object> Map(Dictionary<string, object> d, string key)
    {
        object value;
        return d != null && d.TryGetValue(key, out value) && value is Dictionary<string, object> ? (Dictionary<string, object>)value : new Dictionary<string, object>();
    }

    internal static object[] Items(Dictionary<string, object> d, string key)
    {
        object value;
        return d != null && d.TryGetValue(key, out value) && value is IEnumerable && !(value is string) ? ((IEnumerable)value).Cast<object>().ToArray() : new object[0];
    }

    // The setup wizard's install step: the agent's folder copied for this user or all users, then the enrolment written.
    internal static string Install(Dictionary<string, object> config, Action<int, string> progress, bool shared)
    {
        string source = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string folder = shared ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MireVio Agent")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MireVio Agent");
        string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        for (int index = 0; index < files.Length; index++)
        {
            string target = Path.Combine(folder, files[index].Substring(source.Length + 1));
            progress(index * 90 / files.Length, "Copying " + Path.GetFileName(target) + "...");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(files[index], target, true);
        }
        progress(95, "Saving the support registration...");
        Directory.CreateDirectory(DataDirectory);
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        File.WriteAllText(Path.Combine(DataDirectory, "config.json"), serializer.Serialize(config));
        string identity = Path.Combine(DataDirectory, "identity.json");
        bool enrolled = false;
        try { enrolled = Field(ReadFile(identity), "endpoint") == Field(config, "endpoint"); } catch (IOException) { } catch (ArgumentException) { }
        if (!enrolled) File.WriteAllText(identity, serializer.Serialize(new { id = Guid.NewGuid().ToString("D"), endpoint = Field(config, "endpoint") }));
        progress(100, "Installed.");
        return folder;
    }

    // The setup wizard's optional permissions, for the identity the install step enrolled.
    internal static void SaveAccess(bool unattended, bool files, string folder)
    {
        FileAccessPolicy.Apply(DataDirectory, ReadFile(Path.Combine(DataDirectory, "identity.json")), unattended, files, folder);
    }

    // The client side of one support session, started by the agent with the request the server handed it.
    private static int Support(Dictionary<string, object> request)
    {
        bool unattended = Flag(request, "unattended"), control = Field(request, "mode") == "control";
        string technician = Field(request, "technician"), path = SessionPath(Field(request, "session"));
        string active = Path.Combine(DataDirectory, "active-support.json");
        using (SessionClient api = new SessionClient(Field(request, "endpoint"), Flag(request, "lab"), Field(request, "token")))
        {
            bool allowed = unattended ? UnattendedEnabled : AttendedEnabled && MessageBox.Show(technician + " asks to " + (control ? "view and control" : "view") + " your screen. Allow this support session?",
                "MireVio - Remote support request", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            if (!allowed)
            {
                Task.Run(() => api.Send(path + "/decline", new { }, CancellationToken.None)).Wait();
                return 0;
            }
            Task.Run(() => api.Send(path + "/accept", new { }, CancellationToken.None)).Wait();
            HostWindow window;
            try
            {
                File.WriteAllText(active, new JavaScriptSerializer().Serialize(new { processId = Process.GetCurrentProcess().Id, technician }));
                using (Process parent = Process.GetProcessById((int)Number(request, "parent")))
                    Application.Run(window = new HostWindow(api, path, parent, technician, control, unattended, !unattended));
            }
            finally
            {
                try { Task.Run(() => api.Send(path + "/end", new { }, CancellationToken.None)).Wait(); } catch (AggregateException) { }
                File.Delete(active);
            }
            return window.Failed ? 1 : 0;
        }
    }

    [STAThread]
    internal static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        Directory.CreateDirectory(DataDirectory);
        if (args.Length == 2 && args[0] == "--viewer")
        {
            Application.Run(new ViewerWindow(ReadFile(args[1])));
            return 0;
        }
        if (args.Length == 2 && args[0] == "--setup")
        {
            Dictionary<string, object> settings = ReadFile(args[1]);
            Application.Run(new AgentInstallWizard(settings, (progress, shared) => Install(settings, progress, shared), SaveAccess));
            return 0;
        }
        if (args.Length == 2 && args[0] == "--support") return Support(ReadFile(args[1]));
        AgentTray tray = new AgentTray(Path.Combine(DataDirectory, "config.json"));
        Application.Run(tray);
        if (tray.RestartAfterUpdate) Process.Start(Application.ExecutablePath);
        return 0;
    }
}
