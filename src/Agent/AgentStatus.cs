using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using Microsoft.Win32;

internal sealed class AgentStatus
{
    public string Version { get; set; }
    public string RuntimeVersion { get; set; }
    public string Connection { get; set; }
    public string Server { get; set; }
    public string LicensingStatus { get; set; }
    public string UpdateStatus { get; set; }
    public string LastUpdateCheck { get; set; }
    public string WanIp { get; set; }
    public string Company { get; set; }
    public string ExportedBy { get; set; }
    public string Technician { get; set; }
    public bool Attended { get; set; }
    public bool Unattended { get; set; }
    public string SupportIssue { get; set; }
    public string ElevatedDiagnostics { get; set; }
    public string FileWorkspace { get; set; }
    public bool SupportManaged { get; set; }
}

// Values of the status window that change while it is open; what Windows cannot tell reads as empty ("Not available").
internal static class AgentLiveInfo
{
    private static PerformanceCounter processor;

    private static IEnumerable<ManagementObject> Query(string scope, string query)
    {
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            return searcher.Get().Cast<ManagementObject>().ToList();
    }

    internal static List<KeyValuePair<string, string>> Usage()
    {
        string cpu = "", ram = "";
        try
        {
            if (processor == null) { processor = new PerformanceCounter("Processor", "% Processor Time", "_Total"); processor.NextValue(); }
            cpu = string.Format("{0:N0}%", processor.NextValue());
        }
        catch (Exception) { }
        try
        {
            foreach (ManagementObject system in Query(@"root\cimv2", "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
            {
                double total = Convert.ToDouble(system["TotalVisibleMemorySize"]), free = Convert.ToDouble(system["FreePhysicalMemory"]);
                ram = string.Format("{0:N0}% of {1:N1} GB", (total - free) * 100 / total, total / 1048576);
            }
        }
        catch (Exception) { }
        return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("CPU USAGE", cpu), new KeyValuePair<string, string>("RAM USAGE", ram) };
    }

    internal static string Security()
    {
        try
        {
            List<string> products = new List<string>();
            foreach (string type in new[] { "AntiVirusProduct", "FirewallProduct" })
                foreach (ManagementObject product in Query(@"root\SecurityCenter2", "SELECT displayName FROM " + type))
                    products.Add(Convert.ToString(product["displayName"]));
            return string.Join(Environment.NewLine, products.Distinct().ToArray());
        }
        catch (Exception) { return ""; }
    }

    internal static string Model()
    {
        try
        {
            foreach (ManagementObject system in Query(@"root\cimv2", "SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                return (Convert.ToString(system["Manufacturer"]) + " " + Convert.ToString(system["Model"])).Trim();
        }
        catch (Exception) { }
        return "";
    }
}

// The device tiles read once: tile name to value.
internal static class AgentDeviceInfo
{
    internal static Dictionary<string, string> Read()
    {
        Dictionary<string, string> tiles = new Dictionary<string, string>();
        try
        {
            using (RegistryKey cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                tiles["CPU"] = (cpu == null ? "" : Convert.ToString(cpu.GetValue("ProcessorNameString", "")).Trim() + ", ") + Environment.ProcessorCount + " logical processors";
            using (RegistryKey windows = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                tiles["OPERATING SYSTEM"] = windows == null ? Environment.OSVersion.VersionString : Convert.ToString(windows.GetValue("ProductName", "")) + " " + Convert.ToString(windows.GetValue("DisplayVersion", "")) + " (build " + Convert.ToString(windows.GetValue("CurrentBuild", "")) + ")";
            using (RegistryKey office = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
                tiles["OFFICE"] = office == null ? "" : Convert.ToString(office.GetValue("ProductReleaseIds", "")) + " " + Convert.ToString(office.GetValue("VersionToReport", ""));
        }
        catch (Exception) { }
        try
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
            using (ManagementObjectCollection systems = searcher.Get())
                foreach (ManagementObject system in systems)
                    tiles["RAM"] = string.Format("{0:N1} GB", Convert.ToDouble(system["TotalPhysicalMemory"]) / 1073741824);
        }
        catch (Exception) { }
        return tiles;
    }
}
