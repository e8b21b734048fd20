/*
 * Builds the technician's window for one remote support session. The constructor reads device,
 * session, ticket, endpoint and lab values from the request dictionary and creates the session
 * client. It then lays out the remote screen surface beside chat and notes tabs, under a toolbar.
 * Most controls start disabled, and the constructor only attaches their events to handlers. A
 * separate files window is built on first use and is hidden rather than closed until the viewer
 * itself is closing. Closing the form cancels the lifetime token and releases the timer, tooltip,
 * files window and client.
 */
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
        /// <summary>
        /// Cancelled in the FormClosed handler, so any operation holding its token is told to stop
        /// once the window is gone.
        /// </summary>
        private CancellationTokenSource life = new CancellationTokenSource();
        /// <summary>
        /// Fully qualified because System.Threading and System.Windows.Forms are both imported and
        /// both define Timer. The WinForms timer raises Tick on the UI thread, here every 40 ms, or
        /// about 25 times a second.
        /// </summary>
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

        /// <summary>
        /// Throws before any control is built or added if the request's ticket is not exactly 43
        /// characters long, so a window is never laid out without one.
        /// </summary>
        internal ViewerWindow(Dictionary<string, object> request) {
            Text = "MireVio Remote Support - " + Field(request, "device");
            Icon = BrandIcon;
            // Clamps to 40 pixels under the primary working area, within 850 to 1220. A 1920-wide
            // area gives 1880, capped to 1220. A 1024-wide area gives 984, which is kept.
            Width = Math.Max(850, Math.Min(1220, Screen.PrimaryScreen.WorkingArea.Width - 40));
            Height = Math.Max(550, Math.Min(800, Screen.PrimaryScreen.WorkingArea.Height - 40)); MinimumSize = new Size(850, 550);
            StartPosition = FormStartPosition.CenterScreen;
            path = SessionPath(Field(request, "session"));
            ticket = Field(request, "ticket");
            if (ticket.Length != 43) throw new InvalidOperationException("A fresh viewer ticket is required.");
            // The lab flag is an exact, case-sensitive string match, so "true" or "TRUE" counts as
            // false.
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
            // FixedPanel.Panel2 keeps the chat and notes side at its width when the window
            // resizes, so only the screen panel grows or shrinks.
            var split = new SplitContainer {Dock = DockStyle.Fill, Width = 1150, Height = 600, SplitterDistance = 820, Panel1MinSize = 200, Panel2MinSize = 250, FixedPanel = FixedPanel.Panel2};
            split.Panel1.Controls.Add(screen);
            var tabs = new TabControl {Dock = DockStyle.Fill};
            var chatTab = new TabPage("Chat");
            var notesTab = new TabPage("Technician notes (session only)");
            // The Width of 88 set here replaces the 70 in the field initializer. The message box
            // is added before the right-docked Send button, so its Fill takes only the width the
            // button leaves.
            var chatInput = new Panel {Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(4)}; sendChat.Width = 88; chatInput.Controls.Add(message); chatInput.Controls.Add(sendChat);
            // The chat box is added before the docked input panel and the top button row, so its
            // Fill gets the space those two leave.
            chatTab.Controls.Add(chat); chatTab.Controls.Add(chatInput);
            var chatWindowControls = new FlowLayoutPanel {Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4)};
            chatWindowControls.Controls.Add(openClientChat);
            chatTab.Controls.Add(chatWindowControls);
            openClientChat.Click += (sender, arguments) => OpenChat();
            var notesControls = new FlowLayoutPanel {Dock = DockStyle.Bottom, AutoSize = true};
            var export = new Button {Text = "Export chat / notes", AutoSize = true}; notesControls.Controls.AddRange(new Control[] {saveNotes, export});
            notesTab.Controls.Add(notes); notesTab.Controls.Add(notesControls);
            tabs.TabPages.AddRange(new TabPage[] {chatTab, notesTab});
            split.Panel2.Controls.Add(tabs);
            // WinForms docks controls in reverse order of addition. The header, status bar and
            // toolbar, added after the split, claim their edges first, and the split fills what
            // remains.
            Controls.Add(split); Controls.Add(toolbar);
            Controls.Add(SupportTheme.Header(Field(request, "device"))); Controls.Add(status);
            SupportTheme.Apply(this);
            hints.SetToolTip(block, "Available only when the client approves and Windows permits input blocking. Screen viewing and remote input do not require this option.");
            // The files window is built once, on the first click, and later clicks reuse it along
            // with its workspace state.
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
                    // Unless the viewer's closing flag is set, a user close is cancelled and the
                    // window is only hidden. This keeps the single instance alive for the next
                    // click.
                    filesWindow.FormClosing += delegate(object closingSender, FormClosingEventArgs args) {
                        if (!closing) {
                            args.Cancel = true;
                            filesWindow.Hide();
                        }
                    };
                }
                // Passing this makes the viewer the owner, so the files window stays above it and
                // follows it when minimized.
                filesWindow.Show(this);
                filesWindow.BringToFront();
            };
            // These three combo boxes start disabled like the other session controls. Their
            // handlers are attached next, while they are still disabled.
            monitors.Enabled = quality.Enabled = tool.Enabled = false;
            monitors.SelectedIndexChanged += MonitorChanged;
            quality.SelectedIndexChanged += QualityChanged;
            block.CheckedChanged += BlockInputChanged;
            cycle.Click += NextStep;
            clear.Click += ClearAnnotations;
            sendChat.Click += SendMessage;
            // Suppressing the key press stops the Return character from reaching the box.
            // PerformClick raises Click only when the button can be selected, so Enter does
            // nothing while Send is disabled.
            message.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; sendChat.PerformClick(); } };
            saveNotes.Click += SaveNotes;
            export.Click += (s, e) => {
                // The export uses savedChat, not the chat box's text, and adds the current notes.
                // It writes UTF-8 and silently overwrites any file the user picks.
                using (var dialog = new SaveFileDialog {Filter = "Text file|*.txt", FileName = "MireVio-support-notes.txt"}) if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, "MireVio support session\r\n\r\nChat\r\n" + savedChat + "\r\nNotes\r\n" + notes.Text, Encoding.UTF8);
            };
            screen.MouseMove += (s, e) => {
                // While a drawing is in progress, each move updates and sends the shape preview.
                // It then returns so no pointer input is queued at the same time.
                if (active && modern && drawStart.HasValue) { screen.SetPreview(Shape(drawStart.Value, e.Location)); sendPreview(); return; }
                // Only the Control tool with input enabled, over the frame area, records a
                // position. latestMove keeps just the newest point, and the 40 ms timer's
                // flushMove handler reads it.
                if (active && modern && tool.SelectedIndex == 0 && input.Checked && screen.FrameBounds.Contains(e.Location)) latestMove = e.Location;
            };
            screen.MouseDown += MouseDownDrawing;
            screen.MouseUp += MouseUpDrawing;
            screen.MouseClick += ScreenMouseClick;
            screen.MouseWheel += wheel;
            screen.KeyPress += keyPress;
            screen.KeyDown += keyDown;
            Deactivate += leave;
            input.CheckedChanged += inputChanged;
            pointerTimer.Tick += flushMove;
            Shown += shown;
            // Both handlers run on every close attempt, in this order, so ViewerClosing acts
            // before closingWindow.
            FormClosing += ViewerClosing;
            FormClosing += closingWindow;
            // Runs once after the close is final. It cancels the lifetime token before stopping
            // and disposing the timer, files window, tooltip and client, then passes null to
            // screen.Replace.
            FormClosed += (s, e) => { life.Cancel(); pointerTimer.Stop(); pointerTimer.Dispose(); if (filesWindow != null) filesWindow.Dispose(); hints.Dispose(); api.Dispose(); screen.Replace(null); };
        }
    }
}
