using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The technician's viewer (MireVio.Agent.exe --viewer FILE) on a session the console created, with the test as the client side.
[Collection("data folder")]
public sealed class ViewerTests : IClassFixture<ControlServer>
{
    private readonly ControlServer server;

    public ViewerTests(ControlServer server) { this.server = server; }

    internal static IEnumerable<Control> All(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }

    [Fact]
    public async Task ViewerRedeemsItsTicketShowsTheClientAndItsChatAndEndReachTheServer()
    {
        string file = Path.GetTempFileName();
        using (var client = new SupportDesktop.SessionClient(server.Endpoint, true, ""))
        {
            Dictionary<string, object> request = await client.Document("/sessions", new { device = "viewer-test", mode = "control", technician = "Ann Tech" }, CancellationToken.None);
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(request));
            client.SetToken(SupportDesktop.Field(SupportDesktop.Map(await client.Document("/agent/heartbeat", new { id = "viewer-test" }, CancellationToken.None), "support"), "token"));
            string path = SupportDesktop.SessionPath(SupportDesktop.Field(request, "session"));
            Task viewer = WindowsThread.Run(() => SupportDesktop.Main(new[] { "--viewer", file }));

            await client.Send(path + "/accept", new { }, CancellationToken.None);
            await client.Send(path + "/host", new { protocol = 2, drawingTools = 2, files = 1, monitors = new[] { new { name = "Display 1" } }, selectedMonitor = "primary", blockAllowed = true }, CancellationToken.None);
            using (var picture = new Bitmap(64, 48))
            using (var jpeg = new MemoryStream())
            {
                picture.Save(jpeg, ImageFormat.Jpeg);
                await client.Send(path + "/frame", new { jpeg = Convert.ToBase64String(jpeg.ToArray()), width = 64, height = 48, revision = 1 }, CancellationToken.None);
            }
            Form window = null;
            Func<Func<bool>, bool> onWindow = read => window != null && window.IsHandleCreated && (bool)window.Invoke(read);
            await SupportSessionTests.Until(() => Task.FromResult<Dictionary<string, object>>(null), d => (window = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text.StartsWith("MireVio Remote Support"))) != null
                && onWindow(() => All(window).OfType<SupportDesktop.ScreenSurface>().Single().Frame?.Width == 64 && All(window).Any(control => control is Label && control.Text == "Connected. Display: primary")));
            Assert.Equal("This viewer ticket is not valid or was already used.", (await Record.ExceptionAsync(() => client.Send(path + "/viewer", new { ticket = request["ticket"] }, CancellationToken.None))).Message);

            onWindow(() =>
            {
                Button send = All(window).OfType<Button>().Single(button => button.Text == "Send");
                send.Parent.Controls.OfType<TextBox>().Single().Text = "Please restart the printer.";
                send.PerformClick();
                return true;
            });
            Dictionary<string, object> chat = await SupportSessionTests.Until(() => client.Document(path + "/chat", null, CancellationToken.None), d => SupportDesktop.Items(d, "messages").Length > 0);
            var sent = (Dictionary<string, object>)SupportDesktop.Items(chat, "messages")[0];
            Assert.Equal("Ann Tech", SupportDesktop.Field(sent, "name"));
            Assert.Equal("Please restart the printer.", SupportDesktop.Field(sent, "text"));

            onWindow(() => { All(window).OfType<Button>().Single(button => button.Text == "End session").PerformClick(); return true; });
            Assert.True(viewer.Wait(20000));
            Assert.Equal("ended", SupportDesktop.Field(await client.Document(path, null, CancellationToken.None), "state"));
        }
        File.Delete(file);
    }
}
