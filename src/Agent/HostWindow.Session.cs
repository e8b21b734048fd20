using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static partial class SupportDesktop
{
    sealed partial class HostWindow : Form
    {
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private string lastHost = "", fileJob = "";
        private long chatOpened;

        // The client side of the session, from the window being shown until it closes.
        private async Task Share()
        {
            desktopCallback = delegate { if (!NativeInput.DefaultDesktop()) BeginInvoke(new Action(Close)); };
            desktopHook = NativeInput.WatchDesktop(desktopCallback);
            displayChanged = delegate { displayRevision++; Select(selected); };
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += displayChanged;
            try
            {
                while (!closing)
                {
                    Dictionary<string, object> document = await api.Document(path, null, life.Token);
                    string state = Field(document, "state");
                    if (state == "ended" || state == "declined") { Close(); return; }
                    Dictionary<string, object> settings = Map(document, "settings"), preview = Map(document, "preview");
                    if (Number(document, "settingsRevision", 0) != settingsRevision) { settingsRevision = Number(document, "settingsRevision", 0); ApplySettings(settings); }
                    if (blocked && Flag(settings, "blockInput")) blockUntil = Now + 5000;
                    await Report();
                    await SendFrame();
                    if (control) await ApplyInput();
                    await ShowChat(Number(document, "chatOpen", 0));
                    await StartFileJob();
                    List<object> shapes = Items(document, "annotations").ToList();
                    if (preview.Count > 0) shapes.Add(preview);
                    overlay.UpdateShapes(bounds, shapes, json.Serialize(shapes).GetHashCode());
                    lastContact = Now;
                    await Task.Delay(150, life.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (closing) return;
                Failed = true;
                status.Text = "Support session stopped: " + error.Message;
                Close();
            }
        }

        private void Select(string monitor)
        {
            Screen[] screens = Screen.AllScreens;
            int index;
            if (monitor == "next") monitor = ((int.TryParse(selected, out index) ? index + 1 : 0) % screens.Length).ToString();
            if (monitor == "all") bounds = SystemInformation.VirtualScreen;
            else if (int.TryParse(monitor, out index) && index >= 0 && index < screens.Length) bounds = screens[index].Bounds;
            else { monitor = "primary"; bounds = Screen.PrimaryScreen.Bounds; }
            selected = monitor;
        }

        private void ApplySettings(Dictionary<string, object> settings)
        {
            Rectangle before = bounds;
            Select(Field(settings, "monitor"));
            if (bounds != before) displayRevision++;
            quality = Field(settings, "quality");
            bool block = Flag(settings, "blockInput");
            blockError = block && !blockAllowed ? "Input blocking is not available for this session." : "";
            if (block && blockAllowed && !blocked)
            {
                blocked = NativeInput.Block(true);
                if (blocked) blockUntil = Now + 5000;
                else blockError = "Windows did not allow input blocking.";
            }
            else if (!block) ReleaseBlock();
            RefreshLabel();
        }

        private async Task Report()
        {
            object report = new
            {
                protocol = 2, drawingTools = 2, files = 1,
                monitors = Screen.AllScreens.Select((screen, index) => new { name = (index + 1) + ": " + screen.Bounds.Width + " x " + screen.Bounds.Height + (screen.Primary ? " (primary)" : "") }).ToArray(),
                selectedMonitor = selected, blockAllowed, blocked, inputError, blockError
            };
            string host = json.Serialize(report);
            if (host == lastHost && Now - lastReport < 3000) return;
            await api.Send(path + "/host", report, life.Token);
            lastHost = host;
            lastReport = Now;
        }

        private async Task SendFrame()
        {
            Rectangle area = bounds;
            double scale = Math.Min(1, (quality == "low" ? 960.0 : 1920.0) / area.Width);
            using (Bitmap screen = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb))
            using (Bitmap frame = new Bitmap(Math.Max(1, (int)(area.Width * scale)), Math.Max(1, (int)(area.Height * scale)), quality == "reduced" ? PixelFormat.Format16bppRgb565 : PixelFormat.Format24bppRgb))
            {
                using (Graphics graphics = Graphics.FromImage(screen)) graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                using (Graphics graphics = Graphics.FromImage(frame))
                using (ImageAttributes attributes = new ImageAttributes())
                {
                    if (quality == "grayscale") attributes.SetColorMatrix(new ColorMatrix(new[] { new[] { .3f, .3f, .3f, 0, 0 }, new[] { .59f, .59f, .59f, 0, 0 }, new[] { .11f, .11f, .11f, 0, 0 }, new[] { 0f, 0, 0, 1, 0 }, new[] { 0f, 0, 0, 0, 1 } }));
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(screen, new Rectangle(0, 0, frame.Width, frame.Height), 0, 0, screen.Width, screen.Height, GraphicsUnit.Pixel, attributes);
                }
                using (MemoryStream jpeg = new MemoryStream())
                using (EncoderParameters parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality == "low" ? 40L : 75L);
                    frame.Save(jpeg, ImageCodecInfo.GetImageEncoders().First(codec => codec.MimeType == "image/jpeg"), parameters);
                    await api.Send(path + "/frame", new SupportFrame { jpeg = Convert.ToBase64String(jpeg.ToArray()), width = frame.Width, height = frame.Height, revision = displayRevision }, life.Token);
                }
            }
        }

        private async Task ApplyInput()
        {
            Dictionary<string, object> body = await api.Document(path + "/input?after=" + ack, null, life.Token);
            foreach (Dictionary<string, object> item in Items(body, "events"))
            {
                ack = Math.Max(ack, Number(item, "seq", ack));
                string kind = Field(item, "kind");
                if (kind != "release" && item.ContainsKey("revision") && Number(item, "revision", -1) != displayRevision) continue;
                int x = bounds.Left + (int)Math.Round(Convert.ToDouble(item.ContainsKey("x") ? item["x"] : 0) * (bounds.Width - 1));
                int y = bounds.Top + (int)Math.Round(Convert.ToDouble(item.ContainsKey("y") ? item["y"] : 0) * (bounds.Height - 1));
                try
                {
                    if (kind == "move") NativeInput.Move(x, y);
                    else if (kind == "button") { NativeInput.Move(x, y); NativeInput.Button(Field(item, "button"), Flag(item, "down")); }
                    else if (kind == "wheel") { NativeInput.Move(x, y); NativeInput.Wheel((int)Number(item, "delta", 0)); }
                    else if (kind == "click") NativeInput.Click(x, y);
                    else if (kind == "text") NativeInput.Text(Field(item, "text"));
                    else if (kind == "key" && keyCodes.ContainsKey(Field(item, "key"))) NativeInput.Key(keyCodes[Field(item, "key")]);
                    else if (kind == "release") NativeInput.ReleaseAll();
                    inputError = "";
                    lastInput = Now;
                }
                catch (InvalidOperationException error) { inputError = error.Message; }
            }
        }

        private async Task ShowChat(long opened)
        {
            foreach (Dictionary<string, object> item in Items(await api.Document(path + "/chat", null, life.Token), "messages"))
            {
                int id = (int)Number(item, "id", 0);
                if (id <= lastMessage) continue;
                lastMessage = id;
                chat.AppendText(Field(item, "name") + ": " + Field(item, "text") + Environment.NewLine);
                if (Flag(item, "technician") || clientChat != null) ChatDialog().Append(Field(item, "name"), Field(item, "text"), Flag(item, "technician"));
            }
            if (opened > chatOpened) ChatDialog().OpenChat();
            chatOpened = opened;
        }

        private async Task StartFileJob()
        {
            Dictionary<string, object> current = await api.Document(path + "/files", null, life.Token);
            string id = Field(current, "id");
            if (Field(current, "state") != "pending" || id == fileJob || fileDialog) return;
            fileJob = id;
            Task running = RunFileJob(id, Map(current, "job"));
        }

        // Runs beside the session loop, so that the folder dialog does not hold it up.
        private async Task RunFileJob(string id, Dictionary<string, object> job)
        {
            await Task.Yield();
            object answer;
            try
            {
                string action = Field(job, "action");
                if (action == "open") answer = new { id, result = OpenWorkspace() };
                else if (action == "close")
                {
                    if (fileWorkspace != null) fileWorkspace.Dispose();
                    fileWorkspace = null;
                    answer = new { id, result = new { message = "Workspace closed" } };
                }
                else if (fileWorkspace == null) throw new IOException("Open the file workspace first.");
                else answer = new { id, result = fileWorkspace.Execute(job) };
            }
            catch (Exception error) { answer = new { id, error = error.Message }; }
            try { await api.Send(path + "/files/result", answer, life.Token); } catch (Exception) { }
        }

        private object OpenWorkspace()
        {
            string root = unattended ? ApprovedFileRoot() : null;
            if (unattended && root == null) throw new IOException("No folder is pre-approved for file access on this PC.");
            if (!unattended)
            {
                fileDialog = true;
                try
                {
                    using (FolderBrowserDialog chooser = new FolderBrowserDialog { Description = who + " asks to manage files. Choose the folder to share for this session." })
                        if (chooser.ShowDialog(this) != DialogResult.OK) throw new IOException("The client did not choose a folder.");
                        else root = FileAccessPolicy.ValidateRoot(chooser.SelectedPath);
                }
                finally { fileDialog = false; }
            }
            if (fileWorkspace != null) fileWorkspace.Dispose();
            policyWorkspace = unattended;
            fileWorkspace = new SessionFileWorkspace(root, life.Token, policyWorkspace ? new Func<bool>(() => ApprovedFileRoot() == root) : null);
            return new { message = "Workspace open", folder = Path.GetFileName(fileWorkspace.Root) };
        }
    }
}
