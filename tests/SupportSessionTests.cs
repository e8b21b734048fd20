using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// A support session end to end: the agent's client side (--support) against the control server stand-in,
// with the test as the technician's viewer.
[Collection("data folder")]
public sealed class SupportSessionTests : IClassFixture<ControlServer>, IDisposable
{
    private const string Device = "6f1c2a4e-8d3b-4c1f-9a7e-2b5d8c9e0f11";
    private readonly ControlServer server;
    private readonly string data = SupportDesktop.DataDirectory;
    private readonly string inputLog = Path.GetTempFileName();

    public SupportSessionTests(ControlServer server)
    {
        this.server = server;
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "identity.json"), "{\"id\":\"" + Device + "\",\"endpoint\":\"" + server.Endpoint + "\"}");
    }

    public void Dispose()
    {
        foreach (string name in new[] { "identity.json", "attended-paused", "unattended-policy.json" }) File.Delete(Path.Combine(data, name));
        File.Delete(inputLog);
    }

    private sealed class Session
    {
        public SupportDesktop.SessionClient Viewer;
        public string Path;
        public Process Client;
        public Task Host;
    }

    // What the agent does when a heartbeat hands it a session: write the request and start the client side.
    private async Task<Session> Start(string mode, bool unattended, bool inProcess = false)
    {
        var serializer = new JavaScriptSerializer();
        var console = new SupportDesktop.SessionClient(server.Endpoint, true, "");
        Dictionary<string, object> request = await console.Document("/sessions", new { device = Device, mode, technician = "Ann Tech", unattended }, CancellationToken.None);
        Dictionary<string, object> support = SupportDesktop.Map(await console.Document("/agent/heartbeat", new { id = Device }, CancellationToken.None), "support");
        string file = System.IO.Path.Combine(data, "support-test.json");
        File.WriteAllText(file, serializer.Serialize(new { endpoint = server.Endpoint, lab = true, session = support["session"], token = support["token"], technician = "Ann Tech", mode, unattended, parent = Process.GetCurrentProcess().Id }));
        var start = new ProcessStartInfo("mono", "\"" + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MireVio.Agent.exe") + "\" --support \"" + file + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["MIREVIO_WIN32_LOG"] = inputLog;
        var session = new Session { Viewer = new SupportDesktop.SessionClient(server.Endpoint, true, ""), Path = SupportDesktop.SessionPath(SupportDesktop.Field(request, "session")) };
        if (inProcess) session.Host = WindowsThread.Run(() => SupportDesktop.Main(new[] { "--support", file }));
        else session.Client = Process.Start(start);
        session.Viewer.SetToken(SupportDesktop.Field(await session.Viewer.Document(session.Path + "/viewer", new { ticket = request["ticket"] }, CancellationToken.None), "token"));
        return session;
    }

    internal static async Task<Dictionary<string, object>> Until(Func<Task<Dictionary<string, object>>> read, Func<Dictionary<string, object>, bool> done)
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(200))
        {
            Dictionary<string, object> value = await read();
            if (done(value)) return value;
        }
        throw new TimeoutException("The session did not get there in time.");
    }

    private Task<Dictionary<string, object>> State(Session session) { return session.Viewer.Document(session.Path, null, CancellationToken.None); }

    [Fact]
    public async Task PreAuthorisedSessionSharesTheScreenTakesInputAndEnds()
    {
        SupportDesktop.SetUnattended(true);
        Session session = await Start("control", true);
        Dictionary<string, object> document = await Until(() => State(session), d => SupportDesktop.Field(d, "state") == "active" && SupportDesktop.Number(d, "protocol") == 2);
        Assert.False(SupportDesktop.Flag(SupportDesktop.Map(document, "host"), "blockAllowed"));
        Assert.True(File.Exists(Path.Combine(data, "active-support.json")));

        SupportDesktop.FramePacket frame = null;
        await Until(async () => { frame = await session.Viewer.FetchFrame(session.Path + "/frame", CancellationToken.None); return null; }, d => frame.Bytes.Length > 0);
        using (var image = Image.FromStream(new MemoryStream(frame.Bytes))) Assert.True(image.Width > 0);

        await session.Viewer.Send(session.Path + "/input", new { kind = "key", key = "Enter", revision = frame.Revision }, CancellationToken.None);
        await session.Viewer.Send(session.Path + "/input", new { kind = "key", key = "Tab", revision = frame.Revision + 1 }, CancellationToken.None);
        await session.Viewer.Send(session.Path + "/input", new { kind = "button", button = "right", down = true, x = 0.5, y = 0.5, revision = frame.Revision }, CancellationToken.None);
        await Until(() => Task.FromResult<Dictionary<string, object>>(null), d => File.Exists(inputLog) && File.ReadAllText(inputLog).Contains("flags=0x0008"));
        Assert.Contains("vk=0x0D", File.ReadAllText(inputLog));
        Assert.DoesNotContain("vk=0x09", File.ReadAllText(inputLog));

        await session.Viewer.Send(session.Path + "/settings", new { monitor = "all" }, CancellationToken.None);
        await Until(() => State(session), d => SupportDesktop.Field(SupportDesktop.Map(d, "host"), "selectedMonitor") == "all");

        await session.Viewer.Send(session.Path + "/files", new { action = "open" }, CancellationToken.None);
        Dictionary<string, object> job = await Until(() => session.Viewer.Document(session.Path + "/files", null, CancellationToken.None), d => SupportDesktop.Field(d, "state") != "pending");
        Assert.Equal("No folder is pre-approved for file access on this PC.", SupportDesktop.Field(SupportDesktop.Map(job, "result"), "error"));

        await session.Viewer.Send(session.Path + "/end", new { }, CancellationToken.None);
        Assert.True(session.Client.WaitForExit(20000));
        Assert.Equal(0, session.Client.ExitCode);
        Assert.False(File.Exists(Path.Combine(data, "active-support.json")));
    }

    // An attended session asks the client first; its folder choice for the file workspace must not hold up the sharing.
    [Fact]
    public async Task AttendedSessionGoesOnWhileTheClientChoosesTheFolder()
    {
        Session session = await Start("control", false, true);
        Func<string, Form> window = title => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title);
        Action<string, string> press = (title, text) => { Form form = window(title); form.Invoke(new Action(() => ViewerTests.All(form).OfType<Button>().First(button => button.Text == text).PerformClick())); };
        await Until(() => Task.FromResult<Dictionary<string, object>>(null), d => window("MireVio - Remote support request") != null);
        press("MireVio - Remote support request", "Yes");
        await Until(() => State(session), d => SupportDesktop.Field(d, "state") == "active" && SupportDesktop.Number(d, "protocol") == 2);

        await session.Viewer.Send(session.Path + "/files", new { action = "open" }, CancellationToken.None);
        await Until(() => Task.FromResult<Dictionary<string, object>>(null), d => window("Browse For Folder") != null);
        await session.Viewer.Send(session.Path + "/settings", new { monitor = "all" }, CancellationToken.None);
        try { await Until(() => State(session), d => SupportDesktop.Field(SupportDesktop.Map(d, "host"), "selectedMonitor") == "all"); }
        finally { press("Browse For Folder", "Cancel"); }
        Dictionary<string, object> job = await Until(() => session.Viewer.Document(session.Path + "/files", null, CancellationToken.None), d => SupportDesktop.Field(d, "state") != "pending");
        Assert.Equal("The client did not choose a folder.", SupportDesktop.Field(SupportDesktop.Map(job, "result"), "error"));

        await session.Viewer.Send(session.Path + "/end", new { }, CancellationToken.None);
        Assert.True(session.Host.Wait(20000));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RequestIsDeclinedWhenThisPCDoesNotAllowIt(bool unattended)
    {
        if (!unattended) File.WriteAllText(SupportDesktop.AttendedPausePath, "paused");
        Session session = await Start("view", unattended);
        Assert.True(session.Client.WaitForExit(20000));
        Assert.Equal("declined", SupportDesktop.Field(await State(session), "state"));
    }
}
