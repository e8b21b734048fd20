using System;
using Microsoft.Win32;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Management;

internal static partial class SupportDesktop {
    private sealed partial class ViewerWindow : Form {
        private readonly ScreenSurface screen = new ScreenSurface {Dock = DockStyle.Fill};
        private readonly Label status = new Label {AutoSize = false, Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(12, 8, 12, 8), BackColor = Color.White};
        private readonly Button filesButton = new Button {Text = "Upload files / folders...", AutoSize = true, Enabled = false};
        private readonly ToolTip hints = new ToolTip();
        private readonly CheckBox input = new CheckBox {Text = "Send mouse / keyboard", AutoSize = true, Enabled = false};
        private readonly CheckBox block = new CheckBox {Text = "Block local input", AutoSize = true, Enabled = false};
        private readonly ComboBox monitors = ChoiceBox(new[] {"Primary monitor", "All monitors"});
        private readonly ComboBox quality = ChoiceBox(new[] {"Normal colour", "Low bandwidth", "Grayscale", "Reduced colour (16-bit)"});
        private readonly ComboBox tool = ChoiceBox(new[] {"Control", "Highlight", "Circle", "Arrow"});
        private readonly ComboBox drawingColour = ChoiceBox(new[] {"Red", "Amber", "Green", "Blue", "White", "Black"});
        private readonly CheckBox numberSteps = new CheckBox {Text = "Number steps", AutoSize = true, Enabled = false};
        private readonly Button cycle = new Button {Text = "Next monitor", AutoSize = true, Enabled = false};
        private readonly Button clear = new Button {Text = "Clear drawings", AutoSize = true, Enabled = false};
        private readonly RichTextBox chat = new RichTextBox {Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false};
        private readonly TextBox message = new TextBox {Dock = DockStyle.Fill, MaxLength = 2000};
        private readonly Button sendChat = new Button {Text = "Send", Dock = DockStyle.Right, Width = 70, Enabled = false};
        private readonly Button openClientChat = new Button {Text = "Open chat on client PC", AutoSize = true, Enabled = false};
        private readonly TextBox notes = new TextBox {Multiline = true, Dock = DockStyle.Fill, MaxLength = 8000, ScrollBars = ScrollBars.Vertical};
        private readonly Button saveNotes = new Button {Text = "Save session notes", AutoSize = true, Enabled = false};
        private CancellationTokenSource life = new CancellationTokenSource();
        private readonly System.Windows.Forms.Timer pointerTimer = new System.Windows.Forms.Timer {Interval = 40};
        private readonly Queue<Dictionary<string, object>> pending = new Queue<Dictionary<string, object>>();
        private long lastAnnotation = -1L;
        private string savedChat = "";
        private int nextStep = 1;
        private readonly TextBox remoteFolder = new TextBox {Text = "", Width = 240};
        private readonly TextBox sourcePath = new TextBox {ReadOnly = true, Width = 240};
        private readonly DataGridView fileList = new DataGridView {Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None};
        private readonly Label fileStatus = new Label {Dock = DockStyle.Bottom, Height = 88, Padding = new Padding(8), Text = "Open the file workspace first. Unattended sessions use the locally pre-approved folder; attended sessions ask the client to choose one. Paths are relative to that folder."};
        private readonly FlowLayoutPanel fileButtons = new FlowLayoutPanel {Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4), WrapContents = true};

        internal ViewerWindow(Dictionary<string, object> request) {
            Text = "MireVio Remote Support - " + Field(request, "device");
            Icon = BrandIcon;
            Width = Math.Max(850, Math.Min(1220, Screen.PrimaryScreen.WorkingArea.Width - 40));
            Height = Math.Max(550, Math.Min(800, Screen.PrimaryScreen.WorkingArea.Height - 40)); MinimumSize = new Size(850, 550);
            StartPosition = FormStartPosition.CenterScreen;
            path = SessionPath(Field(request, "session"));
            ticket = Field(request, "ticket");
            if (ticket.Length != 43) throw new InvalidOperationException("A fresh viewer ticket is required.");
            api = new SessionClient(Field(request, "endpoint"), Field(request, "lab") == "True", "");
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);
            BackColor = SupportTheme.Canvas;
            ForeColor = SupportTheme.Ink;

            var toolbar = new FlowLayoutPanel {Dock = DockStyle.Top, AutoSize = true, BackColor = SupportTheme.Canvas, Padding = new Padding(8), WrapContents = true};
            var end = new Button {Text = "End session", AutoSize = true}; end.Click += (s, e) => Close();
            var max = new Button {Text = "Maximize / restore", AutoSize = true}; max.Click += (s, e) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            tool.AccessibleName = "Drawing tool"; drawingColour.AccessibleName = "Drawing colour"; drawingColour.Width = 110; drawingColour.Enabled = false;
            toolbar.Controls.AddRange(new Control[] {end, max, input, block, monitors, cycle, quality, tool, drawingColour, numberSteps, clear, filesButton});
            var split = new SplitContainer {Dock = DockStyle.Fill, Width = 1150, Height = 600, SplitterDistance = 820, Panel1MinSize = 200, Panel2MinSize = 250, FixedPanel = FixedPanel.Panel2};
            split.Panel1.Controls.Add(screen);
            var tabs = new TabControl {Dock = DockStyle.Fill};
            var chatTab = new TabPage("Chat");
            var notesTab = new TabPage("Technician notes (session only)");
            var chatInput = new Panel {Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(4)}; sendChat.Width = 88; chatInput.Controls.Add(message); chatInput.Controls.Add(sendChat);
            chatTab.Controls.Add(chat); chatTab.Controls.Add(chatInput);
            var chatWindowControls = new FlowLayoutPanel {Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4)};
            chatWindowControls.Controls.Add(openClientChat);
            chatTab.Controls.Add(chatWindowControls);
            openClientChat.Click += async (sender, arguments) => {
                try {
                    await api.PostJson(path + "/client-chat/open", ticket, new Dictionary<string, object>());
                    Status("Opened a secondary chat window on the client PC.");
                }
                catch (Exception error) {
                    Status("Could not open the client chat window: " + error.Message);
                }
            };
            var notesControls = new FlowLayoutPanel {Dock = DockStyle.Bottom, AutoSize = true};
            var export = new Button {Text = "Export chat / notes", AutoSize = true}; notesControls.Controls.AddRange(new Control[] {saveNotes, export});
            notesTab.Controls.Add(notes); notesTab.Controls.Add(notesControls);
            tabs.TabPages.AddRange(new TabPage[] {chatTab, notesTab});
            split.Panel2.Controls.Add(tabs);
            Controls.Add(split); Controls.Add(toolbar);
            Controls.Add(SupportTheme.Header(Field(request, "device"))); Controls.Add(status);
            SupportTheme.Apply(this);
            hints.SetToolTip(block, "Available only when the client approves and Windows permits input blocking. Screen viewing and remote input do not require this option.");
            filesButton.Click += (sender, arguments) => {
                if (filesWindow == null) {
                    filesWindow = new Form {Text = "MireVio - Session Files", Icon = BrandIcon, Width = 900, Height = 740,
                        MinimumSize = new Size(760, 580), Font = Font, BackColor = SupportTheme.Canvas,
                        ForeColor = SupportTheme.Ink, StartPosition = FormStartPosition.CenterParent};
                    var workspace = FilePage();
                    workspace.Dock = DockStyle.Fill;
                    filesWindow.Controls.Add(workspace);
                    filesWindow.Controls.Add(SupportTheme.Header("Files in the client-approved workspace"));
                    SupportTheme.Apply(filesWindow);
                    filesWindow.FormClosing += delegate(object closingSender, FormClosingEventArgs args) {
                        if (!closing) {
                            args.Cancel = true;
                            filesWindow.Hide();
                        }
                    };
                }
                filesWindow.Show(this);
                filesWindow.BringToFront();
            };
            monitors.Enabled = quality.Enabled = tool.Enabled = false;
            monitors.SelectedIndexChanged += async (s, e) => {
                if (active && monitors.SelectedIndex >= 0) try { await api.PostJson(path + "/descriptor", ticket, new Dictionary<string, object> {{"settings", new Dictionary<string,object> {{"monitors", monitors.SelectedIndex}}}}); } catch (Exception error) {Status("Could not update session display mode: " + error.Message);};
            };
            quality.SelectedIndexChanged += async (s, e) => {
                if (active && quality.SelectedIndex >= 0) try { await api.PostJson(path + "/descriptor", ticket, new Dictionary<string, object> {{"settings", new Dictionary<string,object> {{"captureMode", quality.SelectedIndex}}}}); } catch (Exception error) {Status("Could not update session display mode: " + error.Message);};
            };
            block.CheckedChanged += async (s, e) => {
                if (active) try { await api.PostJson(path + "/descriptor", ticket, new Dictionary<string, object> {{"settings", new Dictionary<string,object> {{"blockInput", block.Checked}}}}); } catch (Exception error) {Status("Could not update input blocking: " + error.Message);};
            };
            cycle.Click += async (s, e) => { try { await api.PostJson(path + "/cycle-monitor", ticket, new Dictionary<string, object>()); Status("Monitor switch requested."); } catch (Exception error) {Status("Monitor switch failed: " + error.Message);} };
            clear.Click += async (s, e) => { try { await api.PostJson(path + "/annotations/clear", ticket, new Dictionary<string, object>()); screen.CommitAnnotations(null); Status("Drawings cleared."); } catch (Exception error) {Status("Clear failed: " + error.Message);} };
            sendChat.Click += async (s, e) => {
                if (message.Text.Length == 0) return;
                var text = message.Text; message.Clear(); try { var response = await api.PostJson(path + "/chat", ticket, new Dictionary<string, object> {{"text", text}}); Append(Field(response, "speaker", "Technician"), text); } catch (Exception error) {Status("Chat failed: " + error.Message);}
            };
            message.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; sendChat.PerformClick(); } };
            saveNotes.Click += async (s, e) => { try { await api.PostJson(path + "/notes", ticket, new Dictionary<string, object> {{"text", notes.Text}}); Status("Technician notes saved for this session."); } catch (Exception error) {Status("Notes were not saved: " + error.Message);} };
            export.Click += (s, e) => {
                using (var dialog = new SaveFileDialog {Filter = "Text file|*.txt", FileName = "MireVio-support-notes.txt"}) if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, "MireVio support session\r\n\r\nChat\r\n" + savedChat + "\r\nNotes\r\n" + notes.Text, Encoding.UTF8);
            };
            tool.SelectedIndexChanged += async (s, e) => { if (active && tool.SelectedIndex >= 0 && tool.SelectedIndex < 4) try { await api.PostJson(path + "/descriptor", ticket, new Dictionary<string, object> {{"settings", new Dictionary<string,object> {{"annotationTool", tool.SelectedIndex}, {"selectedColour", drawingColour.SelectedIndex}, {"numberSteps", numberSteps.Checked}}}}); } catch (Exception error) {Status("Could not update drawing setting: " + error.Message);} };
            screen.MouseMove += (s, e) => {
                if (active && modern && drawStart.HasValue) { screen.SetPreview(Shape(drawStart.Value, e.Location)); return; }
                if (active && modern && tool.SelectedIndex == 0 && input.Checked && screen.FrameBounds.Contains(e.Location)) latestMove = e.Location;
            };
            screen.MouseDown += async (s, e) => {
                if (e.Button == MouseButtons.Middle) { screen.Focus(); try { await api.PostJson(path + "/focus-window", ticket, Position(e, true)); Status("Local window focused."); } catch (Exception error) { Status("Could not focus the local window: " + error.Message); } return; }
                if (!active || !modern) return;
                if (tool.SelectedIndex > 0 && screen.FrameBounds.Contains(e.Location)) { drawStart = e.Location; drawKind = tool.SelectedIndex == 1 ? "highlight" : (tool.SelectedIndex == 2 ? "circle" : "arrow"); screen.SetPreview(Shape(e.Location, e.Location)); return; }
                if (!input.Checked || !screen.FrameBounds.Contains(e.Location)) return;
                string action = e.Button == MouseButtons.Right ? "rightclick" : (e.Clicks == 2 ? "doubleclick" : "click");
                try { await api.PostJson(path + "/input", ticket, Position(e, action == "doubleclick")); } catch (Exception error) {Status("Click failed: " + error.Message);}
            };
            screen.MouseUp += async (s, e) => {
                if (!active || !modern || !drawStart.HasValue) return;
                var from = drawStart.Value; drawStart = null; var shape = Shape(from, e.Location); screen.SetPreview(null);
                if (screen.Adjust(shape) == null) { Status("Choose a point on the shared screen."); return; }
                try { var response = await api.PostJson(path + "/annotations/shape", ticket, shape); screen.CommitAnnotations(response); }
                catch (Exception error) {Status("Drawing was not shared: " + error.Message);}
            };
            screen.MouseClick += async (s, e) => {
                if (!active || !modern || tool.SelectedIndex != 0 || !numberSteps.Checked) return;
                var point = screen.Adjust(Position(e)); if (point == null) return;
                var marker = Marker(point.Value.X, point.Value.Y, "number");
                try { var response = await api.PostJson(path + "/annotations/add", ticket, marker); screen.CommitAnnotations(response); }
                catch (Exception error) {Status("Numbered marker was not shared: " + error.Message);}
            };
            screen.MouseWheel += async (s, e) => {
                if (!active || !modern || tool.SelectedIndex != 0 || !input.Checked || !screen.FrameBounds.Contains(e.Location)) return;
                var body = Position(e); body["deltaY"] = e.Delta;
                try { await api.PostJson(path + "/input", ticket, body); } catch (Exception error) {Status("Scroll failed: " + error.Message);}
            };
            screen.KeyPress += async (s, e) => {
                if (!active || !modern || tool.SelectedIndex != 0 || !input.Checked || e.KeyChar == '\0') return;
                try { await api.PostJson(path + "/input", ticket, new Dictionary<string, object> {{"type","text"}, {"text", e.KeyChar.ToString()}}); e.Handled = true; }
                catch (Exception error) {Status("Text entry failed: " + error.Message);}
            };
            screen.KeyDown += async (s, e) => {
                if (!active || !modern || tool.SelectedIndex != 0 || !input.Checked || IsModifier(e.KeyCode)) return;
                try { await api.PostJson(path + "/input", ticket, new Dictionary<string, object> {{"type","key"}, {"key", Web(e)}}); e.SuppressKeyPress = true; e.Handled = true; }
                catch (Exception error) {Status("Keyboard input failed: " + error.Message);}
            };
            Deactivate += async (s, e) => { if (!active || !moved) return; moved = false; try { await api.PostJson(path + "/input", ticket, new Dictionary<string, object> {{"type","mouseup"}}); } catch {} };
            input.CheckedChanged += async (s, e) => {
                moved = false; latestMove = null; try { await api.PostJson(path + "/input", ticket, new Dictionary<string, object> {{"type","mouseup"}}); } catch {}
                try { await api.PostJson(path + "/descriptor", ticket, new Dictionary<string, object> {{"settings", new Dictionary<string,object> {{"allowInput", input.Checked}}}}); } catch (Exception error) {Status("Could not update input permission: " + error.Message);}
            };
            pointerTimer.Tick += async (sender, arguments) => {
                if (latestMove == null || moving || (DateTime.UtcNow - lastMove).TotalMilliseconds < 33) return;
                var point = latestMove.Value; latestMove = null; moving = true;
                try { await api.PostJson(path + "/input", ticket, new Dictionary<string, object> {{"type","movefast"}, {"x", point.X}, {"y", point.Y}}); lastMove = DateTime.UtcNow; moved = true; }
                catch (Exception movementError) { try { var response = await api.PostJson(path + "/input", ticket, Position(new MouseEventArgs(MouseButtons.None, 0, point.X, point.Y, 0))); lastMove = DateTime.UtcNow; moved = ((response as Dictionary<string, object>) != null && Field(response, "accepted","False") == "True"); } catch (Exception error) { Status("Pointer movement failed: " + (movementError.Message.Contains("draw") ? error.Message : movementError.Message)); latestMove = null; } }
                finally { moving = false; }
            };
            Shown += async (sender, arguments) => await Download();
            FormClosing += async (s, e) => {
                if (end.Tag != null) return; e.Cancel = true; end.Enabled = false; await End("host ended from the viewer");
            };
            FormClosed += (s, e) => { life.Cancel(); pointerTimer.Stop(); pointerTimer.Dispose(); if (filesWindow != null) filesWindow.Dispose(); hints.Dispose(); api.Dispose(); screen.Replace(null); };
        }
    }
}
