/*
 * Keeps a viewer window in step with a remote support session by polling an HTTP API. Connect
 * trades a one-time ticket for a token, then loops until the window closes or the session ends or
 * fails. Each pass reads the session document, rebinds the controls, shows the latest screen frame
 * and annotations, and appends new chat lines. Its finally block disables every control.
 * StartSettings sends changed settings, and its settingsPending counter stops the loop from
 * overwriting the selectors during a send. FileAction and FileDoubleClicked both check and set
 * fileBusy, so a file action that starts while another runs is ignored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static partial class SupportDesktop {
    private sealed partial class ViewerWindow : Form {
        /// <summary>
        /// Does nothing unless the session is active and on protocol 2. It clears latestMove and
        /// pending before sending. settingsPending stays raised until the send finishes or fails,
        /// and while it is above zero Connect leaves the monitor and quality selectors alone. A
        /// failed send only shows its message in the status bar.
        /// </summary>
        private async Task StartSettings(object settings) {
            if (!active || !modern) return;
            latestMove = null;
            pending.Clear();
            settingsPending++;
            try {
                await api.Send(path + "/settings", settings, life.Token);
            } catch (Exception ex) { status.Text = ex.Message; }
            finally { settingsPending--; }
        }

        private async Task Connect() {
            try {
                // The ticket is exchanged once for a viewer token and then set to null.
                Dictionary<string,object> opened = await api.Document(path + "/viewer", new { ticket }, life.Token);
                ticket = null;
                api.SetToken(Field(opened, "token"));
                while (!closing) {
                    Dictionary<string,object> document = await api.Document(path, null, life.Token);
                    string state = Field(document, "state");
                    active = state == "active";
                    // Only protocol 2 counts as modern; older agents get the screen but none of
                    // the advanced controls.
                    modern = Number(document, "protocol", 0) == 2;
                    control = active && Field(document, "mode") == "control";
                    input.Enabled = control;
                    Dictionary<string,object> host = Map(document, "host");
                    Dictionary<string,object> settings = Map(document, "settings");
                    drawingV2 = Number(host, "drawingTools", 0) == 2;
                    drawingColour.Enabled = numberSteps.Enabled = active && modern && drawingV2;
                    nextStep = (int)Number(document, "nextAnnotationStep", 1);
                    monitors.Enabled = quality.Enabled = tool.Enabled = cycle.Enabled = clear.Enabled = active && modern;
                    block.Enabled = active && modern && control && Flag(host, "blockAllowed");
                    sendChat.Enabled = saveNotes.Enabled = openClientChat.Enabled = active && modern;

                    // binding is true while controls are set from the server's copy, and the
                    // finally block resets it even if a cast throws.
                    binding = true;
                    try {
                        block.Checked = Flag(settings, "blockInput");
                        int monitorCount = 0;
                        // The list is rebuilt only when the monitor count changes. Index 0 is the
                        // primary monitor, 1 is all monitors, and host monitor n sits at index
                        // n+2.
                        foreach (object ignored in Items(host, "monitors")) monitorCount++;
                        if (monitorCount != this.monitorCount) {
                            this.monitorCount = monitorCount;
                            monitors.Items.Clear();
                            monitors.Items.Add("Primary monitor");
                            monitors.Items.Add("All monitors");
                            foreach (object item in Items(host, "monitors")) monitors.Items.Add(Field((Dictionary<string,object>)item, "name"));
                            monitors.SelectedIndex = 0;
                        }
                        // Do not reset the user's open drop-down.
                        if (settingsPending == 0 && !monitors.DroppedDown) {
                            string selectedMonitor = Field(settings, "monitor");
                            if (selectedMonitor == "next") selectedMonitor = Field(host, "selectedMonitor");
                            // Traces: "all" gives 1, "0" gives 2, and an empty or non-numeric
                            // value gives 0. A value like "-3" gives -1, which the range check
                            // below rejects. "next" has already been replaced by the host's
                            // selectedMonitor.
                            int desiredMonitor = selectedMonitor == "all" ? 1 : (int.TryParse(selectedMonitor, out int numeric) ? numeric + 2 : 0);
                            if (desiredMonitor >= 0 && desiredMonitor < monitors.Items.Count) monitors.SelectedIndex = desiredMonitor;
                        }
                        if (settingsPending == 0 && !quality.DroppedDown) {
                            string[] qualityValues = { "normal", "low", "grayscale", "reduced" };
                            // The combo box order must match this array; an unknown value leaves
                            // the current selection unchanged.
                            int desiredQuality = Array.IndexOf(qualityValues, Field(settings, "quality"));
                            if (desiredQuality >= 0) quality.SelectedIndex = desiredQuality;
                        }
                    } finally { binding = false; }

                    filesButton.Enabled = active && modern && control && Number(host, "files", 0) == 1;
                    if (filesWindow != null) fileButtons.Enabled = filesButton.Enabled && !fileBusy;
                    // Checks run in order: waiting, old protocol, normal connection with any input
                    // or block errors appended, and finally blocked local input.
                    string message = !active ? "Waiting for approval on the target PC." :
                        !modern ? "Connected. Update the target agent for advanced controls." :
                        !Flag(host, "blocked") ? "Connected. Display: " + Field(host, "selectedMonitor") +
                            (string.IsNullOrWhiteSpace(Field(host, "inputError")) ? "" : "  " + Field(host, "inputError")) +
                            (string.IsNullOrWhiteSpace(Field(host, "blockError")) ? "" : "  Input blocking: " + Field(host, "blockError")) :
                        "Connected - LOCAL INPUT BLOCKED. Ctrl+Alt+Del releases it.";
                    if (status.Text != message) status.Text = message;
                    // Annotations are replaced only when the server's revision number changes.
                    if (modern && lastAnnotation != Number(document, "annotationRevision", 0)) {
                        lastAnnotation = Number(document, "annotationRevision", 0);
                        screen.SetAnnotations(Items(document, "annotations"));
                    }
                    // awaitingAnnotation holds a revision number. The local preview is kept until
                    // the server reaches that revision.
                    if (awaitingAnnotation > 0 && Number(document, "annotationRevision", 0) >= awaitingAnnotation) {
                        awaitingAnnotation = 0;
                        screen.SetPreview(null);
                    }
                    // Breaking here skips the frame and chat fetch. The finally block below does
                    // not touch status, so this message stays visible.
                    if (state == "ended" || state == "declined") {
                        status.Text = "The support session " + state + ". Chat and notes are session-only; export a copy if needed.";
                        break;
                    }

                    if (active) {
                        FramePacket result = await api.FetchFrame(path + "/frame", life.Token);
                        // An empty byte array means there is no frame to show. A frame over 4096
                        // pixels on either side throws, which ends the loop as a disconnect. A new
                        // revision drops any drawing in progress and the preview. The image is
                        // copied into a new Bitmap so the stream can be disposed afterwards.
                        if (result.Bytes.Length > 0 && !closing) using (MemoryStream buffer = new MemoryStream(result.Bytes))
                        using (Image image = Image.FromStream(buffer)) { if (image.Width > 4096 || image.Height > 4096) throw new InvalidOperationException("Screen frame is too large."); if (frameRevision != result.Revision) { drawStart = null; awaitingAnnotation = 0; screen.SetPreview(null); } frameRevision = result.Revision; screen.Replace(new Bitmap(image)); }
                    }
                    // Only ids above lastMessage are appended, so repeated polls add each line
                    // once, both to savedChat and to the chat box. Cancellation is rethrown to end
                    // the loop. Any other chat failure only sets a tooltip, and screen polling
                    // continues.
                    if (active && modern) { try {
                        Dictionary<string,object> body = await api.Document(path + "/chat", null, life.Token);
                        foreach (object item in Items(body, "messages")) {
                            Dictionary<string,object> entry = (Dictionary<string,object>)item;
                            int id = (int)Number(entry, "id", 0);
                            if (id <= lastMessage) continue;
                            string line = Field(entry, "name") + ": " + Field(entry, "text") + Environment.NewLine;
                            savedChat += line; chat.AppendText(line);
                            lastMessage = id; chat.SelectionStart = chat.TextLength; chat.ScrollToCaret();
                        }
                    } catch (OperationCanceledException) { throw; } catch { hints.SetToolTip(openClientChat, "Chat is retrying; screen sharing remains active."); } }
                    // Cancelling life.Token here or in any awaited call ends up in the silent
                    // OperationCanceledException handler.
                    await Task.Delay(250, life.Token);
                }
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                // When the window is closing, the error is not shown.
                if (!closing) status.Text = "Disconnected. " + ex.Message;
            } finally {
                // Runs on every exit path: it disables input, chat, files and drawing controls and
                // clears the pending moves, the preview and the screen.
                active = false; input.Enabled = block.Enabled = sendChat.Enabled = saveNotes.Enabled = openClientChat.Enabled = filesButton.Enabled = false;
                fileButtons.Enabled = false;
                monitors.Enabled = quality.Enabled = tool.Enabled = drawingColour.Enabled = numberSteps.Enabled = cycle.Enabled = clear.Enabled = false;
                latestMove = null; pending.Clear(); screen.SetPreview(null); screen.Replace(null);
            }
        }

        /// <summary>
        /// Wraps an async file action as a button handler. If fileBusy is already set, the click is
        /// ignored. Errors go to fileStatus.
        /// </summary>
        private EventHandler FileAction(Func<Task> action) {
            return async (s, e) => {
                if (fileBusy) return;
                fileBusy = true;
                fileButtons.Enabled = false;
                try { await action(); } catch (Exception ex) { fileStatus.Text = ex.Message; }
                finally {
                    fileBusy = false;
                    // The buttons can be disposed if the window closes during the await, so they
                    // are checked first.
                    if (!fileButtons.IsDisposed) fileButtons.Enabled = active && modern && control;
                }
            };
        }

        private async Task FileOpen() {
            Dictionary<string,object> result = await FileJob(new { action = "open" });
            // Opening resets the remote path to the workspace root before listing.
            fileReady = true; remoteFolder.Text = "";
            await ListFiles();
            fileStatus.Text = Field(result, "message") + ". Folder: " + Field(result, "folder");
        }

        private async Task FileUp() {
            // Example: "a/b/c/" is trimmed to "a/b/c" and becomes "a/b". A single name like "a"
            // becomes the root "".
            string folder = remoteFolder.Text.Trim('/');
            int last = folder.LastIndexOf('/');
            remoteFolder.Text = last < 0 ? "" : folder.Substring(0, last);
            await ListFiles();
        }

        private async Task FileClose() { await FileJob(new { action = "close" }); fileReady = false; fileList.Rows.Clear(); fileStatus.Text = "Workspace closed."; }

        private async void FileDoubleClicked(object sender, DataGridViewCellEventArgs e) {
            // Ignores header clicks (row -1) and any double-click while another file action is
            // running.
            if (fileBusy || e.RowIndex < 0 || e.RowIndex >= fileList.Rows.Count) return;
            fileBusy = true;
            try {
                DataGridViewRow row = fileList.Rows[e.RowIndex];
                // Only rows whose folder cell is 1 navigate. A null cell counts as 0, and
                // returning here still clears fileBusy in the finally block.
                if ((int)(row.Cells["folder"].Value ?? 0) != 1) return;
                remoteFolder.Text = Convert.ToString(row.Cells["path"].Value, System.Globalization.CultureInfo.InvariantCulture);
                await ListFiles();
            } catch (Exception ex) { fileStatus.Text = ex.Message; }
            finally { fileBusy = false; }
        }
    }
}
