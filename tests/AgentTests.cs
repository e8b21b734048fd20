using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public sealed class SpeedTests : IClassFixture<ControlServer>
{
    private readonly ControlServer server;

    public SpeedTests(ControlServer server) { this.server = server; }

    [Fact]
    public async Task SpeedTestMeasuresTheWholePayloadBothWays()
    {
        var readings = new List<SpeedReading>();
        using (var client = new HttpClient())
        {
            SpeedReading result = await AgentConnectivityPage.MeasureReading(client, new Uri(server.Endpoint + "/"), CancellationToken.None, 3145728, 1048576, null, new Progress<SpeedReading>(readings.Add));
            Assert.Equal(3145728, result.Received);
            Assert.Equal(1048576, result.Sent);
            Assert.Equal(100, result.Percent);
            Assert.True(result.DownloadMbps > 0 && result.UploadMbps > 0);
            Assert.Contains("Download: ", result.Summary());
            Assert.Contains("(3.0 of 3.0 MiB)", result.Summary());
        }
    }

    [Theory]
    [InlineData(0L, 1)]
    [InlineData(262144001L, 1)]
    [InlineData(1L, 52428801)]
    public async Task SpeedTestRefusesPayloadsOutsideItsLimits(long download, int upload)
    {
        using (var client = new HttpClient())
            await Assert.ThrowsAsync<ArgumentException>(() => AgentConnectivityPage.MeasureReading(client, new Uri(server.Endpoint + "/"), CancellationToken.None, download, upload, null, null));
    }

    [Fact]
    public async Task SpeedTestStopsWhenTheProviderRefuses()
    {
        using (var client = new HttpClient())
        {
            Exception refused = await Record.ExceptionAsync(() => AgentConnectivityPage.MeasureReading(client, new Uri(server.Endpoint + "/missing/"), CancellationToken.None, 1024, 1024, null, null));
            Assert.StartsWith("Latency request returned HTTP 404.", refused.Message);
        }
    }
}

[Collection("data folder")]
public sealed class PreferenceTests : IDisposable
{
    private readonly string data = SupportDesktop.DataDirectory;

    public PreferenceTests()
    {
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "identity.json"), "{\"id\":\"6f1c2a4e-8d3b-4c1f-9a7e-2b5d8c9e0f11\",\"endpoint\":\"http://127.0.0.1:8790\"}");
    }

    public void Dispose()
    {
        foreach (string name in new[] { "identity.json", "attended-paused", "unattended-policy.json", "file-access-policy.json" }) File.Delete(Path.Combine(data, name));
    }

    [Fact]
    public void PausingSupportRequestsIsAFileInTheDataFolder()
    {
        Assert.True(SupportDesktop.AttendedEnabled);
        File.WriteAllText(SupportDesktop.AttendedPausePath, "paused");
        Assert.False(SupportDesktop.AttendedEnabled);
    }

    [Fact]
    public void PreAuthorisedAccessHoldsOnlyForThisEnrolment()
    {
        SupportDesktop.SetUnattended(true);
        Assert.True(SupportDesktop.UnattendedEnabled);
        File.WriteAllText(Path.Combine(data, "identity.json"), "{\"id\":\"6f1c2a4e-8d3b-4c1f-9a7e-2b5d8c9e0f11\",\"endpoint\":\"https://other.example\"}");
        Assert.False(SupportDesktop.UnattendedEnabled);
    }

    [Fact]
    public void TurningPreAuthorisedAccessOffRevokesTheFileApproval()
    {
        SupportDesktop.SetUnattended(true);
        File.WriteAllText(FileAccessPolicy.PolicyPath(data), "{}");
        SupportDesktop.SetUnattended(false);
        Assert.False(SupportDesktop.UnattendedEnabled);
        Assert.False(File.Exists(FileAccessPolicy.PolicyPath(data)));
        Assert.Null(SupportDesktop.ApprovedFileRoot());
    }
}

// The tray: MireVio.Agent.exe with no arguments, on a data folder enrolled with the test's server.
[Collection("data folder")]
public sealed class TrayTests : IClassFixture<ControlServer>, IDisposable
{
    private const string Device = "6f1c2a4e-8d3b-4c1f-9a7e-2b5d8c9e0f11";
    private readonly ControlServer server;
    private readonly string data = SupportDesktop.DataDirectory;

    public TrayTests(ControlServer server) { this.server = server; }

    public void Dispose()
    {
        foreach (string name in new[] { "config.json", "identity.json", "attended-paused" }) File.Delete(Path.Combine(data, name));
    }

    [Fact]
    public async Task TrayRunsTheAgentWhoseSessionTheClientSideDeclinesWhileRequestsArePaused()
    {
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "config.json"), "{\"endpoint\":\"" + server.Endpoint + "\"}");
        File.WriteAllText(Path.Combine(data, "identity.json"), "{\"id\":\"" + Device + "\",\"endpoint\":\"" + server.Endpoint + "\"}");
        File.WriteAllText(SupportDesktop.AttendedPausePath, "paused");
        using (var viewer = new SupportDesktop.SessionClient(server.Endpoint, true, ""))
        using (Process tray = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MireVio.Agent.exe") + "\"") { UseShellExecute = false }))
        {
            try
            {
                Dictionary<string, object> request = await viewer.Document("/sessions", new { device = Device, mode = "control", technician = "Ann Tech" }, CancellationToken.None);
                string path = SupportDesktop.SessionPath(SupportDesktop.Field(request, "session"));
                viewer.SetToken(SupportDesktop.Field(await viewer.Document(path + "/viewer", new { ticket = request["ticket"] }, CancellationToken.None), "token"));
                await SupportSessionTests.Until(() => viewer.Document(path, null, CancellationToken.None), d => SupportDesktop.Field(d, "state") == "declined");
            }
            finally { if (!tray.HasExited) tray.Kill(); } // the agent program ends when its output to the tray closes
        }
    }
}
