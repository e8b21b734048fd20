/*
 * Runs as an elevated helper that lets a local administrator set support permissions for one user
 * and one device in the 64-bit HKLM registry view, and lets the unelevated agent read them back.
 * OpenSettings writes a JSON request with the current user SID, device id and endpoint into the
 * agent data folder, then starts the helper with the runas verb. Main checks elevation and
 * validates that request against the user's profile path and identity.json. It then shows a form
 * whose Save writes values under the key built by RegistryPath. Read returns a policy only when
 * that key exists, its Endpoint matches identity.json and Managed is 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

internal static class AdminSupportSettings
{
    /// <summary>
    /// Builds a protected ACL that makes Administrators the owner and grants Administrators and
    /// LocalSystem full control. Users get only ExecuteKey, which is read-level access. Every rule
    /// is inherited by subkeys through ContainerInherit.
    /// </summary>
    internal static RegistrySecurity Security()
    {
        var security = new RegistrySecurity();
        // The arguments true, false block inheritance without copying inherited rules, so only the
        // rules added below apply.
        security.SetAccessRuleProtection(true, false);
        var principalSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        security.SetOwner(principalSid);
        foreach (var sid in new[] { principalSid, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new RegistryAccessRule(sid, RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), RegistryRights.ExecuteKey, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Creates the path if it is missing and disposes the CreateSubKey handle at once. It then
    /// reopens the key with FullControl, so the caller can write values and also replace the ACL
    /// through Protect.
    /// </summary>
    private static RegistryKey FullKey(RegistryKey root, string path)
    {
        using (root.CreateSubKey(path)) { }
        return root.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
    }

    private static void Protect(RegistryKey key)
    {
        key.SetAccessControl(Security());
    }

    /// <summary>
    /// A non-elevated process under UAC has a filtered token that fails this check, so Main stops
    /// before it touches HKLM.
    /// </summary>
    internal static void RequireAdmin()
    {
        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Local Windows administrator approval is required.");
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            RequireAdmin();
            // Exactly one argument, the request path, is accepted; OpenSettings passes it quoted.
            if (args.Length != 1) throw new IOException("Open administrator settings from the enrolled agent.");
            string request = Path.GetFullPath(args[0]);
            // Only a file with the expected name, in a folder with the agent's name and no larger
            // than 16384 bytes, is read. The full path is checked again once the user's profile is
            // known.
            if (Path.GetFileName(request) != "admin-policy-request.json" || Path.GetFileName(Path.GetDirectoryName(request)) != "MireVioAgent" || new FileInfo(request).Length > 16384) throw new IOException("Unexpected settings request.");
            var serializer = new JavaScriptSerializer();
            var value = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(request));
            // Parsing through SecurityIdentifier and Guid.ParseExact rejects malformed values and
            // normalises valid ones, so an uppercase GUID comes back lowercase. A missing JSON key
            // throws and reaches the outer catch.
            string principalSid = new SecurityIdentifier(Convert.ToString(value["userSid"])).Value;
            string deviceId = Guid.ParseExact(Convert.ToString(value["deviceId"]), "D").ToString("D");
            string endpoint = Convert.ToString(value["endpoint"]);
            // Any SID without one of these two prefixes is refused.
            if (!(principalSid.StartsWith("S-1-5-21-") || principalSid.StartsWith("S-1-12-1-"))) throw new IOException("A normal enrolled Windows user is required.");
            string profile;
            // The profile folder comes from the machine-wide ProfileList entry for that SID, not
            // from the request, and environment variables in ProfileImagePath are expanded.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + principalSid))
            {
                if (key == null) throw new IOException("Windows user profile not found.");
                profile = Environment.ExpandEnvironmentVariables(Convert.ToString(key.GetValue("ProfileImagePath", "")));
            }
            string data = Path.Combine(profile, @"AppData\Local\MireVioAgent");
            // Both sides go through Canonical, so short names do not cause a mismatch and casing
            // is ignored; this ties the request file to the named user's own agent folder.
            if (!string.Equals(FileAccessPolicy.Canonical(request), FileAccessPolicy.Canonical(Path.Combine(data, "admin-policy-request.json")), StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected settings request path.");
            var identity = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(data, "identity.json")));
            // A re-enrolment between OpenSettings and this point changes identity.json, so the
            // helper refuses.
            if (Convert.ToString(identity["id"]) != deviceId || Convert.ToString(identity["endpoint"]) != endpoint)
                throw new IOException("Enrollment changed. Reopen settings from the agent.");
            Application.EnableVisualStyles();
            using (var form = new Form
            {
                Text = "MireVio - Windows administrator settings",
                Width = 680,
                Height = 470,
                MinimumSize = new Size(600,430),
                Font = new Font("Segoe UI", 10f),
                StartPosition = FormStartPosition.CenterScreen,
            })
            {
                var layout = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    AutoScroll = true,
                    Padding = new Padding(18),
                };
                layout.Controls.Add(new Label{ Text = "Windows user: " + principalSid + "\r\nDevice: " + Environment.MachineName + " / " + deviceId + "\r\nServer: " + endpoint, AutoSize=true, MaximumSize=new Size(610,0)});
                var managed = new CheckBox { Text = "Manage and lock support settings for this enrolled Windows user", AutoSize = true };
                var requests = new CheckBox { Text = "Allow remote support requests", AutoSize = true };
                var unattended = new CheckBox { Text = "Allow pre-authorised access to the signed-in desktop", AutoSize = true };
                layout.Controls.Add(managed);
                layout.Controls.Add(requests);
                layout.Controls.Add(unattended);
                // The starting states come from the user's local preferences. Requests are on
                // unless the attended-paused marker exists. Unattended is on when
                // unattended-policy.json matches this device and endpoint, and a missing or
                // unreadable file leaves it unchecked.
                requests.Checked = !File.Exists(Path.Combine(data, "attended-paused"));
                try
                {
                    var unattendedPolicy = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(data, "unattended-policy.json")));
                    unattended.Checked = Convert.ToString(unattendedPolicy["deviceId"]) == deviceId && Convert.ToString(unattendedPolicy["endpoint"]) == endpoint;
                }
                catch { }
                string policyPath = AdminSupportPolicy.RegistryPath(principalSid, deviceId);
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var existing = root.OpenSubKey(policyPath))
                {
                    // An existing admin policy for the same endpoint overrides those local
                    // defaults. A policy written for a different endpoint is ignored.
                    if (existing != null && Convert.ToString(existing.GetValue("Endpoint", "")) == endpoint)
                    {
                        managed.Checked = Convert.ToInt32(existing.GetValue("Managed", 0)) == 1;
                        requests.Checked = Convert.ToInt32(existing.GetValue("AllowRequests", 0)) == 1;
                        unattended.Checked = Convert.ToInt32(existing.GetValue("AllowUnattended", 0)) == 1;
                    }
                }
                // The two permission boxes are editable only while Manage is checked, and the next
                // statement applies the same rule to the loaded state.
                managed.CheckedChanged += delegate { requests.Enabled = unattended.Enabled = managed.Checked; };
                requests.Enabled = unattended.Enabled = managed.Checked;
                layout.Controls.Add(new Label{ Text = "Users cannot toggle managed permissions. This does not grant sign-in-screen or UAC access, approve file workspaces, or remove Stop sharing. File approval remains separate. Clearing Manage returns control to the user's previous local preferences.", AutoSize = true, MaximumSize = new Size(610,0), Margin=new Padding(3,14,3,14)});
                var save = new Button { Text = "Save administrator policy", AutoSize = true };
                layout.Controls.Add(save);
                save.Click += delegate
                {
                    // This combination is refused only when managed; with Manage cleared it is
                    // saved as it stands.
                    if (unattended.Checked && !requests.Checked && managed.Checked)
                        MessageBox.Show(form, "Enable support requests before pre-authorised access.");
                    else
                    {
                        // The shared SupportPolicy key and the per-user key are both created if
                        // needed, and both are re-secured on every save before any values are
                        // written.
                        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        using (var global = FullKey(root, @"SOFTWARE\MireVioAgent\SupportPolicy"))
                        using (var user = FullKey(root, policyPath))
                        {
                            Protect(global); Protect(user);
                            user.SetValue("Endpoint", endpoint);
                            user.SetValue("AllowRequests", requests.Checked ? 1 : 0, RegistryValueKind.DWord);
                            user.SetValue("AllowUnattended", unattended.Checked ? 1 : 0, RegistryValueKind.DWord);
                            user.SetValue("ApprovedBy", WindowsIdentity.GetCurrent().Name);
                            user.SetValue("ApprovedAt", DateTimeOffset.UtcNow.ToString("o"));
                            // Read ignores the key unless Managed is 1, so clearing Manage leaves
                            // the permission values stored but unused.
                            user.SetValue("Managed", managed.Checked ? 1 : 0, RegistryValueKind.DWord);
                        }
                        form.Close();
                    }
                };
                form.Controls.Add(layout);
                Application.Run(form);
            }
            return 0;
        }
        catch (Exception error)
        {
            // Any failure ends here as a warning with exit code 1, such as a missing JSON field, a
            // bad SID or GUID, or a denied registry access.
            MessageBox.Show(error.Message, "MireVio administrator settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}

/// <summary>
/// Holds the three values Read takes from a managed registry policy; a null from Read means no
/// managed policy applies.
/// </summary>
internal sealed class AdminSupportPolicy
{
    internal bool Requests, Unattended; internal string ApprovedBy;
    /// <summary>
    /// Puts the normalised SID first, then the GUID in N format. For example,
    /// 0f8fad5b-d9cb-469f-a165-70867728950e becomes 0f8fad5bd9cb469fa16570867728950e. Invalid input
    /// throws.
    /// </summary>
    internal static string RegistryPath(string sid, string id)
    {
        SecurityIdentifier principal = new SecurityIdentifier(sid);
        Guid device = Guid.ParseExact(id, "D");
        return @"SOFTWARE\MireVioAgent\SupportPolicy\" + principal.Value + @"\" + device.ToString("N");
    }
    /// <summary>
    /// A missing key yields an empty string instead of throwing.
    /// </summary>
    private static string Text(Dictionary<string,object> value, string key)
    {
        object item; return value.TryGetValue(key, out item) ? Convert.ToString(item) : "";
    }
    /// <summary>
    /// Uses the current process user and the device in identity.json. Any exception, such as an
    /// absent identity file or an id that fails GUID parsing, becomes null, the same result as no
    /// managed policy.
    /// </summary>
    internal static AdminSupportPolicy Read(string data)
    {
        try
        {
            var identity = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(data, "identity.json")));
            string sid = WindowsIdentity.GetCurrent().User.Value;
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.OpenSubKey(RegistryPath(sid, Text(identity, "id"))))
            {
                if (key == null || Convert.ToString(key.GetValue("Endpoint", "")) != Text(identity, "endpoint") || Convert.ToInt32(key.GetValue("Managed", 0)) != 1)
                    return null;
                // Missing permission values default to off, and a missing ApprovedBy shows as a
                // generic administrator label.
                return new AdminSupportPolicy{ Requests=Convert.ToInt32(key.GetValue("AllowRequests",0))==1, Unattended=Convert.ToInt32(key.GetValue("AllowUnattended",0))==1, ApprovedBy=Convert.ToString(key.GetValue("ApprovedBy","Windows administrator"))};
            }
        }
        catch { return null; }
    }
    internal static void RequireUnmanaged(string data)
    {
        // Any readable managed policy causes the refusal, whatever its permission values.
        if (Read(data) != null)
            throw new UnauthorizedAccessException("Support permissions are managed by a Windows administrator. Use Administrator support settings to change them.");
    }
    /// <summary>
    /// If the user declines the UAC prompt started by the runas verb, which needs UseShellExecute,
    /// Process.Start throws to the caller. The request file has already been written by then.
    /// </summary>
    internal static void OpenSettings(string data)
    {
        var identity = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(data, "identity.json")));
        string request = Path.Combine(data, "admin-policy-request.json");
        File.WriteAllText(request, new JavaScriptSerializer().Serialize(new { userSid = WindowsIdentity.GetCurrent().User.Value, deviceId = Text(identity,"id"), endpoint = Text(identity,"endpoint") }));
        string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MireVio-ControlSettings.exe");
        if (!File.Exists(helper)) throw new IOException("Update the agent to install administrator settings.");
        // The quotes keep a profile path that contains spaces as the single argument Main
        // requires.
        var start = new System.Diagnostics.ProcessStartInfo(helper, "\"" + request + "\"") { UseShellExecute = true, Verb = "runas" };
        System.Diagnostics.Process.Start(start);
    }
}
