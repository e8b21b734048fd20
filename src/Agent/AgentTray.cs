using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static partial class SupportDesktop {
    private sealed partial class LegacyViewerWindow : Form {
        async void OnScreenMouseDown(object sender, MouseEventArgs e) {
            screen.Focus();
            Rectangle bounds = screen.FrameBounds;
            if (e.Button != MouseButtons.Left || !bounds.Contains(e.Location)) return;
            await SendInput(new { type = "click", x = (double)(e.X - bounds.Left) / bounds.Width, y = (double)(e.Y - bounds.Top) / bounds.Height });
        }
        async void OnKeyPress(object sender, KeyPressEventArgs e) {
            if (char.IsControl(e.KeyChar)) return;
            e.Handled = true;
            await SendInput(new { type = "text", text = e.KeyChar.ToString() });
        }
        async void OnKeyDown(object sender, KeyEventArgs e) {
            string name = e.KeyCode == Keys.Return ? "Enter" : e.KeyCode == Keys.Back ? "Backspace" : e.KeyCode.ToString();
            if (!keyCodes.ContainsKey(name) || e.Modifiers != Keys.None) return;
            e.SuppressKeyPress = true;
            await SendInput(new { type = "key", key = name });
        }
        async void OnShown(object sender, EventArgs e) {
            await Watch();
        }
        async void OnFormClosing(object sender, FormClosingEventArgs e) {
            if (ended) return;
            e.Cancel = true;
            if (closing) return;
            closing = true;
            lifetime.Cancel();
            try { await api.Send(path + "/end", new { }, CancellationToken.None); } catch { }
            ended = true;
            Close();
        }
        void OnFormClosed(object sender, FormClosedEventArgs e) {
            lifetime.Cancel();
            api.Dispose();
            screen.Replace(null);
        }
        async Task Watch() {
            status.Text = "Connecting to the support session...";
            try {
                try {
                    Dictionary<string, object> viewer = await api.Document(path + "/viewer", new { ticket }, lifetime.Token);
                    ticket = null;
                    api.SetToken(Field(viewer, "token"));
                    while (!lifetime.IsCancellationRequested) {
                        Dictionary<string, object> session = await api.Document(path, null, lifetime.Token);
                        string state = Field(session, "state");
                        string mode = Field(session, "mode");
                        if (state == "ended" || state == "declined") {
                            status.Text = state == "declined" ? "The user declined the request." : "The session ended.";
                            ended = true;
                            break;
                        }
                        input.Enabled = state == "active" && mode == "control";
                        status.Text = state == "active" ? input.Enabled ? "Connected. Click the screen to focus input." : "Connected in view-only mode." : "Waiting for approval on the target PC.";
                        if (state == "active") {
                            byte[] frame = await api.Send(path + "/frame", null, lifetime.Token);
                            if (frame.Length != 0 && !closing) {
                                using (var stream = new MemoryStream(frame))
                                using (Image image = Image.FromStream(stream))
                                    screen.Replace(new Bitmap(image));
                            }
                        }
                        await Task.Delay(450, lifetime.Token);
                    }
                } catch (Exception ex) {
                    if (!closing) status.Text = "Viewer disconnected. " + ex.Message + " Start a fresh session from Managed Devices.";
                }
            } finally {
                if (!IsDisposed) {
                    input.Enabled = false;
                    screen.Replace(null);
                }
            }
        }
        async Task SendInput(object payload) {
            if (closing || !input.Enabled || !input.Checked || screen.Frame == null) return;
            if (pendingInput.Count >= 24) {
                status.Text = "Input is arriving faster than the connection can send it.";
                return;
            }
            pendingInput.Enqueue(payload);
            if (sending) return;
            sending = true;
            try {
                try {
                    while (!closing && input.Enabled && input.Checked && pendingInput.Count != 0)
                        await api.Send(path + "/input", pendingInput.Dequeue(), lifetime.Token);
                } catch (Exception ex) {
                    if (!closing) status.Text = ex.Message;
                }
            } finally {
                pendingInput.Clear();
                sending = false;
            }
        }
    }
    private sealed partial class AgentTray : ApplicationContext {
        readonly NotifyIcon icon = new NotifyIcon { Icon = BrandIcon, Text = "MireVio Agent", Visible = true };
        readonly string configPath;
        readonly Dictionary<string, object> config;
        Process agent;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
        AgentStatusWindow window;
        string connectivity = "Connecting";
        string licensingStatus = "Checking licence...";
        string helperStatus = "";
        string updateStatus = "Checks for signed updates automatically";
        string lastChecked = "";
        string wanIp = "";
        string version = "";
        string runtimeVersion = "";
        DateTime lastHeartbeat = DateTime.MinValue;
        internal bool RestartAfterUpdate { get; private set; }
        internal AgentTray(string file) {
            configPath = file; config = ReadFile(file);
            string versionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-baseline.json");
            if (File.Exists(versionFile)) version = Field(ReadFile(versionFile), "version");
            string runtimeFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NODE-RUNTIME.json");
            if (File.Exists(runtimeFile)) runtimeVersion = Field(ReadFile(runtimeFile), "version");
            string checkFile = Path.Combine(DataDirectory, "last-update-check");
            try { if (File.Exists(checkFile)) lastChecked = DisplayCheckTime(File.ReadAllText(checkFile)); } catch (IOException) { }
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open MireVio Agent", null, (sender, e) => ShowInfo());
            menu.Items.Add("Check for and install updates", null, (sender, e) => { RequestUpdate(); ShowInfo(); });
            menu.Items.Add("Exit agent", null, (sender, e) => ExitThread());
            icon.ContextMenuStrip = menu;
            icon.DoubleClick += (sender, e) => ShowInfo();
            WriteDesktopState();
            StartAgent();
            timer.Tick += delegate {
                WriteDesktopState();
                if (agent != null && agent.HasExited && agent.ExitCode == 75) {
                    RestartAfterUpdate = true;
                    ExitThread();
                    return;
                }
                lock (this) {
                    if (agent == null || agent.HasExited) connectivity = "Agent stopped";
                    else if (connectivity == "Online" && DateTime.UtcNow - lastHeartbeat > TimeSpan.FromSeconds(45)) connectivity = "Connection stale";
                    icon.Text = "MireVio Agent - " + connectivity;
                }
            };
            timer.Start();
        }
        void WriteDesktopState() {
            try {
                AdminSupportPolicy policy = AdminSupportPolicy.Read(SupportDesktop.DataDirectory);
                string file = Path.Combine(SupportDesktop.DataDirectory, "desktop-state.json");
                string temporary = file + ".tmp";
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(new { desktop = SupportDesktop.NativeInput.DefaultDesktop(), pid = Process.GetCurrentProcess().Id, updatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), spe = policy != null, attended = SupportDesktop.AttendedEnabled, uac = SupportDesktop.UnattendedEnabled }));
                if (File.Exists(file)) File.Replace(temporary, file, null);
                else File.Move(temporary, file);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    private sealed class JpegFrame {
        public string jpeg { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }
}
