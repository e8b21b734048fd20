/*
 * Checks and stores the folder a user pre-approves for unattended file access, plus the
 * unattended-access marker, as JSON in the agent data folder. Canonical resolves paths to
 * long-name form even when trailing parts do not exist yet. ValidateRoot uses it to reject shares,
 * drive roots, the profile root, linked folders, and agent or Windows folders. Save writes the
 * policy through a temporary file with a restricted ACL. TryLoad accepts it only when it matches
 * the current identity, user and scope, and Apply sets both files together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

internal static class FileAccessPolicy
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string path, StringBuilder result, uint length);
    /// <summary>
    /// Pushes missing trailing names onto a stack until an existing prefix is found, expands that
    /// prefix with GetLongPathName, then re-appends the names in their original order. For example,
    /// C:\Users\ABCDEF~1\New\x.json, where only C:\Users\ABCDEF~1 exists, becomes that folder's
    /// long name plus New\x.json.
    /// </summary>
    internal static string Canonical(string value)
    {
        string full = Path.GetFullPath(value);
        var missing = new Stack<string>();
        string prefix = full;
        while (!Directory.Exists(prefix) && !File.Exists(prefix))
        {
            string name = Path.GetFileName(prefix);
            // A root such as C:\ has an empty file name, so the loop stops there.
            if (name.Length == 0) break;
            missing.Push(name);
            prefix = Path.GetDirectoryName(prefix);
            // When nothing on the path exists, the full path is returned unresolved.
            if (string.IsNullOrEmpty(prefix)) return full;
        }
        var result = new StringBuilder(32768);
        uint written = GetLongPathName(prefix, result, (uint)result.Capacity);
        // Zero means failure and a value at or above capacity is a required size, so in either
        // case the unresolved prefix is kept.
        string canonical = written > 0 && written < result.Capacity ? result.ToString() : prefix;
        while (missing.Count > 0) canonical = Path.Combine(canonical, missing.Pop());
        return canonical;
    }
    internal static string PolicyPath(string data) { return Path.Combine(data, "file-access-policy.json"); }
    private static string Field(Dictionary<string, object> d, string key)
    {
        object value; return d.TryGetValue(key, out value) ? Convert.ToString(value) : "";
    }
    internal static string ValidateRoot(string value)
    {
        // Trimming turns C:\ into C:, which the length check rejects as a drive root, and keeps
        // the prefix tests below consistent.
        string root = Canonical(value).TrimEnd(Path.DirectorySeparatorChar);
        if (root.Length < 4 || root.StartsWith(@"\\") || !Directory.Exists(root)) throw new IOException("Choose an existing local folder, not a drive root or network share.");
        if (string.Equals(root, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose a specific support folder rather than the entire user profile.");
        // Walks up through each parent until GetDirectoryName returns null, so a reparse point
        // anywhere on the chain is rejected.
        for (string item = root; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked and cloud-placeholder folders are not supported.");
        string[] protectedRoots = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MireVioAgent"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MireVioAgent"),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        };
        // Overlap in either direction is refused. Appending the separator keeps C:\Data from
        // matching C:\Database.
        foreach (string item in protectedRoots)
            if (!string.IsNullOrEmpty(item) && (string.Equals(root, item, StringComparison.OrdinalIgnoreCase) || root.StartsWith(item + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || item.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Agent configuration and Windows folders cannot be shared as a file workspace.");
        return root;
    }
    /// <summary>
    /// Returns false instead of throwing when the file is missing, unreadable or mismatched, or
    /// when its folder no longer passes ValidateRoot.
    /// </summary>
    internal static bool TryLoad(string data, Dictionary<string, object> identity, string sid, out string root)
    {
        root = null;
        try
        {
            var value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(PolicyPath(data)));
            if (Field(value, "deviceId") != Field(identity, "id") || Field(value, "endpoint") != Field(identity, "endpoint") || Field(value, "userSid") != sid || Field(value, "scope") != "unattended-files-v1") return false;
            root = ValidateRoot(Field(value, "folder"));
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Restricts the temporary file to the user and one fixed account, with inheritance off. It
    /// then moves or replaces it over the policy file, so readers never see a half-written file.
    /// The finally removes the temporary file if any step fails.
    /// </summary>
    internal static void Save(string data, Dictionary<string, object> identity, string root)
    {
        root = ValidateRoot(root);
        Guid deviceId;
        if (!Guid.TryParseExact(Field(identity, "id"), "D", out deviceId) || string.IsNullOrWhiteSpace(Field(identity, "endpoint"))) throw new IOException("An enrolled device identity is required.");
        string sid = WindowsIdentity.GetCurrent().User.Value;
        string path = PolicyPath(data), temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(data);
        try
        {
            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(new { scope = "unattended-files-v1", deviceId = deviceId.ToString("D"), endpoint = Field(identity, "endpoint"), userSid = sid, folder = root, approvedAt = DateTimeOffset.UtcNow.ToString("o") }));
            var acl = new FileSecurity();
            acl.SetAccessRuleProtection(true, false);
            foreach (string account in new[] { sid, "S-1-5-18" })
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(account), FileSystemRights.FullControl, AccessControlType.Allow));
            File.SetAccessControl(temporary, acl);
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            // Reapplied to the final path so it carries the same ACL whichever branch ran.
            File.SetAccessControl(path, acl);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal static void Revoke(string data) { File.Delete(PolicyPath(data)); }
    /// <summary>
    /// The file policy is written first, so a validation failure in Save throws before
    /// unattended-policy.json is touched. File.Delete does not throw for an absent file, so
    /// revoking twice is harmless.
    /// </summary>
    internal static void Apply(string data, Dictionary<string, object> identity, bool unattended, bool files, string folder)
    {
        string path = Path.Combine(data, "unattended-policy.json");
        if (files && !unattended) throw new IOException("Pre-approved files require pre-authorised support to be enabled.");
        if (files) Save(data, identity, folder); else Revoke(data);
        if (unattended) File.WriteAllText(path, new JavaScriptSerializer().Serialize(new { deviceId = Field(identity, "id"), endpoint = Field(identity, "endpoint"), approvedAt = DateTimeOffset.UtcNow.ToString("o") }));
        else File.Delete(path);
    }
}
