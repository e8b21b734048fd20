using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public sealed class SessionClientTests : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string endpoint;
    private readonly List<string> seen = new List<string>();

    public SessionClientTests()
    {
        endpoint = "http://127.0.0.1:" + ControlServer.FreePort();
        listener.Prefixes.Add(endpoint + "/");
        listener.Start();
    }

    public void Dispose() { listener.Close(); }

    // Answers one request: records "METHOD path auth body" and replies with the given status and text.
    private async Task Answer(int status, string body)
    {
        HttpListenerContext context = await listener.GetContextAsync();
        using (var reader = new StreamReader(context.Request.InputStream)) seen.Add(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + context.Request.Headers["Authorization"] + " " + reader.ReadToEnd());
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    [Fact]
    public async Task PostsJsonGetsWithNullBodyAndSendsTheToken()
    {
        using (var api = new SupportDesktop.SessionClient(endpoint + "/", true, ""))
        {
            Task server = Answer(200, "{\"token\":\"abc\"}");
            Dictionary<string, object> opened = await api.Document("/sessions/s1/viewer", new { ticket = "t" }, CancellationToken.None);
            await server;
            api.SetToken(SupportDesktop.Field(opened, "token"));
            server = Answer(200, "{\"state\":\"active\"}");
            Dictionary<string, object> session = await api.Document("/sessions/s1", null, CancellationToken.None);
            await server;
            Assert.Equal("active", SupportDesktop.Field(session, "state"));
        }
        Assert.Equal(new[] { "POST /sessions/s1/viewer  {\"ticket\":\"t\"}", "GET /sessions/s1 Bearer abc " }, seen);
    }

    [Fact]
    public async Task RefusalCarriesTheServersErrorText()
    {
        using (var api = new SupportDesktop.SessionClient(endpoint, true, "x"))
        {
            Task server = Answer(403, "{\"error\":\"This viewer ticket was already used.\"}");
            Exception refused = await Record.ExceptionAsync(() => api.Send("/sessions/s1/viewer", new { ticket = "t" }, CancellationToken.None));
            await server;
            Assert.Equal("This viewer ticket was already used.", refused.Message);
        }
    }

    [Fact]
    public async Task EmptyFrameAndEncodedFrameAreBothRead()
    {
        using (var api = new SupportDesktop.SessionClient(endpoint, true, "x"))
        {
            Task server = Answer(200, "");
            SupportDesktop.FramePacket none = await api.FetchFrame("/sessions/s1/frame", CancellationToken.None);
            await server;
            server = Answer(200, "{\"jpeg\":\"AQID\",\"width\":3,\"height\":1,\"revision\":7}");
            SupportDesktop.FramePacket frame = await api.FetchFrame("/sessions/s1/frame", CancellationToken.None);
            await server;
            Assert.Empty(none.Bytes);
            Assert.Equal(new byte[] { 1, 2, 3 }, frame.Bytes);
            Assert.Equal(7, frame.Revision);
        }
    }

    [Fact]
    public void HttpsIsRequiredUnlessLab()
    {
        Assert.IsType<InvalidOperationException>(Record.Exception(() => new SupportDesktop.SessionClient(endpoint, false, "")));
        new SupportDesktop.SessionClient("https://support.example", false, "").Dispose();
    }
}
