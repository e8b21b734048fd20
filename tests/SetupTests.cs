using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[Collection("data folder")]
public sealed class SetupTests : IDisposable
{
    private readonly string data = SupportDesktop.DataDirectory;
    private readonly List<int> progress = new List<int>();

    public void Dispose()
    {
        foreach (string name in new[] { "config.json", "identity.json", "unattended-policy.json" }) File.Delete(Path.Combine(data, name));
    }

    private string Install(string endpoint)
    {
        var config = new Dictionary<string, object> { { "endpoint", endpoint }, { "supportCompany", "Acme IT" }, { "registration", new { userName = "Jo" } } };
        return SupportDesktop.Install(config, (percent, message) => progress.Add(percent), false);
    }

    [Fact]
    public void InstallCopiesTheAgentAndEnrolsOncePerServer()
    {
        string folder = Install("http://127.0.0.1:8790");
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MireVio Agent"), folder);
        Assert.True(File.Exists(Path.Combine(folder, "MireVio.Agent.exe")));
        Assert.Equal(100, progress[progress.Count - 1]);
        Dictionary<string, object> config = SupportDesktop.ReadFile(Path.Combine(data, "config.json"));
        Assert.Equal("Jo", SupportDesktop.Field(SupportDesktop.Map(config, "registration"), "userName"));
        string id = SupportDesktop.Field(SupportDesktop.ReadFile(Path.Combine(data, "identity.json")), "id");
        Assert.True(Guid.TryParseExact(id, "D", out Guid parsed));

        Install("http://127.0.0.1:8790");
        Assert.Equal(id, SupportDesktop.Field(SupportDesktop.ReadFile(Path.Combine(data, "identity.json")), "id"));
        Install("https://support.example");
        Dictionary<string, object> moved = SupportDesktop.ReadFile(Path.Combine(data, "identity.json"));
        Assert.NotEqual(id, SupportDesktop.Field(moved, "id"));
        Assert.Equal("https://support.example", SupportDesktop.Field(moved, "endpoint"));
    }

    [Fact]
    public void AccessStepSavesPreAuthorisedSupportForTheNewEnrolment()
    {
        Install("http://127.0.0.1:8790");
        SupportDesktop.SaveAccess(true, false, "");
        Assert.True(SupportDesktop.UnattendedEnabled);
        Assert.IsType<IOException>(Record.Exception(() => SupportDesktop.SaveAccess(false, true, Path.GetTempPath())));
        SupportDesktop.SaveAccess(false, false, "");
        Assert.False(SupportDesktop.UnattendedEnabled);
    }
}
