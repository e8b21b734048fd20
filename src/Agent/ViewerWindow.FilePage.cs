/*
 * Builds the technician's file-transfer page and handles the viewer window's drawing, chat, note,
 * keyboard and close events. An upload sends each file to FileJob in three stages: an opening
 * message with no data, then base64 chunks of up to 64 KiB, then a message with finished set to
 * true. After that the client folder list is refreshed. Several fields are shared between
 * handlers. The choosers set sourceIsFolder, the cancel button sets cancelUpload, and a mouse-down
 * stores drawStart for the mouse-move preview. filesWindow is created once and only hidden on
 * close until ViewerClosed disposes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static partial class SupportDesktop
{
    private sealed partial class ViewerWindow : Form
    {
        /// <summary>
        /// Builds one annotation as a dictionary. Tool index 3 gives "arrow", 1 gives "highlight",
        /// and any other index (such as 2) gives "circle". Both ends are converted to frame
        /// fractions, and frameRevision records which frame the shape was drawn on.
        /// </summary>
        private Dictionary<string, object> Shape(Point start, Point end)
        {
            PointF first = Coordinates(start), last = Coordinates(end);
            var shape = new Dictionary<string, object> { { "kind", tool.SelectedIndex == 3 ? "arrow" : tool.SelectedIndex == 1 ? "highlight" : "circle" }, { "x", first.X }, { "y", first.Y }, { "x2", last.X }, { "y2", last.Y }, { "revision", frameRevision } };
            if (drawingV2)
            {
                // drawingColour must have a selection from 0 to 5, because any other index throws
                // on this six-entry array.
                shape["color"] = new[] { "#EF4444", "#F59E0B", "#22C55E", "#3B82F6", "#FFFFFF", "#111827" }[drawingColour.SelectedIndex];
                shape["numbered"] = numberSteps.Checked;
                // Unnumbered shapes carry 0, while numbered ones take the current nextStep.
                shape["number"] = numberSteps.Checked ? nextStep : 0;
            }
            return shape;
        }

        /// <summary>
        /// Converts a control point into a 0–1 fraction of the displayed frame. It divides by width
        /// minus one so the last pixel maps exactly to 1, and Math.Max(1, …) avoids dividing by
        /// zero on 0- or 1-pixel frames. For example, with Left=100, Width=801 and X=500 the result
        /// is 400/800 = 0.5. Points outside the frame clamp to 0 or 1.
        /// </summary>
        private PointF Coordinates(Point point)
        {
            Rectangle bounds = screen.FrameBounds;
            return new PointF(
                (float)Math.Max(0, Math.Min(1, (double)(point.X - bounds.Left) / Math.Max(1, bounds.Width - 1))),
                (float)Math.Max(0, Math.Min(1, (double)(point.Y - bounds.Top) / Math.Max(1, bounds.Height - 1))));
        }

        /// <summary>
        /// Failures from StartSettings are shown in the screen status and not rethrown, so a
        /// caller's own catch never sees them.
        /// </summary>
        private async Task Change(object settings)
        {
            try
            {
                await StartSettings(settings);
            }
            catch (Exception exception) { screen.Status = "Setting not accepted: " + exception.Message; }
        }

        /// <summary>
        /// Adds columns to the shared fileList every time it runs. ShowFiles only calls it while
        /// filesWindow is still null.
        /// </summary>
        private Control FilePage()
        {
            var page = new Panel { BackColor = SupportTheme.Canvas, ForeColor = SupportTheme.Ink, Padding = new Padding(12) };
            fileList.Columns.Add("name", "Name");
            fileList.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            fileList.Columns.Add("kind", "Type"); fileList.Columns[1].Width = 80;
            fileList.Columns.Add("size", "Bytes"); fileList.Columns[2].Width = 80;
            var topControls = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(4) };
            topControls.Controls.Add(new Label { Text = "Source on this technician PC", AutoSize = true });
            sourcePath.Dock = DockStyle.Top; topControls.Controls.Add(sourcePath);
            topControls.Controls.Add(new Label { Text = "Destination / current folder on client (relative path)", AutoSize = true, Margin = new Padding(3, 10, 3, 3) });
            remoteFolder.Dock = DockStyle.Top; topControls.Controls.Add(remoteFolder);
            // Each button's click goes through FileAction, and buttons appear in fileButtons in
            // the order they are added here.
            Action<string, Func<Task>> add = (text, action) => { var button = new Button { Text = text, AutoSize = true }; button.Click += FileAction(action); fileButtons.Controls.Add(button); };
            add("Open file workspace", () => FileOpen());
            // The two choosers set sourceIsFolder, which decides whether an upload walks a whole
            // directory tree or sends one file.
            add("Choose file...", () => { using (var dialog = new OpenFileDialog()) { if (dialog.ShowDialog(this) == DialogResult.OK) { sourcePath.Text = dialog.FileName; sourceIsFolder = false; } } return Task.FromResult(0); });
            add("Choose folder...", () => { using (var dialog = new FolderBrowserDialog { Description = "Choose the source folder to upload" }) { if (dialog.ShowDialog(this) == DialogResult.OK) { sourcePath.Text = dialog.SelectedPath; sourceIsFolder = true; } } return Task.FromResult(0); });
            add("Upload", () => UploadFiles());
            add("Refresh folder", () => ListFiles());
            add("Up", () => FileUp());
            add("Copy...", () => FileOp("copy"));
            add("Move...", () => FileOp("move"));
            add("Recycle...", () => FileOp("delete"));
            add("Close workspace", () => FileClose());
            fileList.CellDoubleClick += OpenFolder;
            // Cancelling only sets a flag. The upload loop checks it before each chunk, so the
            // chunk already in flight still completes.
            var cancel = new Button { Text = "Cancel upload", Dock = DockStyle.Bottom, AutoSize = true }; cancel.Click += (s, e) => { cancelUpload = true; fileStatus.Text = "Cancelling after the current chunk; completed files remain in the workspace."; };
            // WinForms docks the last-added controls first, so topControls takes the top edge and
            // cancel the bottom edge before the others.
            page.Controls.Add(fileList); page.Controls.Add(fileStatus); page.Controls.Add(cancel); page.Controls.Add(fileButtons); page.Controls.Add(topControls);
            return page;
        }
        /// <summary>
        /// A blank folder returns the name unchanged. Otherwise the folder's outer slashes are
        /// trimmed, so "/a/b/" and "x" give "a/b/x".
        /// </summary>
        private static string Relative(string folder, string name) { return string.IsNullOrWhiteSpace(folder) ? name : folder.Trim('/') + "/" + name; }

        private async Task UploadSelection()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath.Text)) { fileStatus.Text = "Choose a source file or folder first."; return; }
                cancelUpload = false;
                // For a folder, every file in every subdirectory is included.
                var files = sourceIsFolder ? Directory.GetFiles(sourcePath.Text, "*", SearchOption.AllDirectories) : new[] { sourcePath.Text };
                const int chunk = 64 * 1024;
                for (int index = 0; index < files.Length; index++)
                {
                    var file = files[index]; var length = new FileInfo(file).Length;
                    // Strips the source folder prefix and any leading separator. For example,
                    // source C:\src\ and file C:\src\sub\a.txt give "sub\a.txt", with the
                    // backslashes kept.
                    string relative = sourceIsFolder ? file.Substring(sourcePath.Text.TrimEnd('\\', '/').Length).TrimStart('\\', '/') : Path.GetFileName(file);
                    // The opening message carries no data. An empty file therefore produces only
                    // this message and the finishing one.
                    await FileJob(new { operation = "upload", path = RemotePath(relative), finished = false });
                    using (var stream = File.OpenRead(file))
                    {
                        var buffer = new byte[chunk];
                        // The loop runs up to the length measured before the file was opened. If
                        // the file has shrunk, a zero-byte read ends it early.
                        for (long sent = 0; sent < length; )
                        {
                            // Throwing skips the finishing message for this file. The catch below
                            // reports the stop and refreshes the list.
                            if (cancelUpload) throw new OperationCanceledException("Upload cancelled by technician");
                            // Asking for at most the remaining bytes means data appended after the
                            // length was measured is never sent.
                            int read = await stream.ReadAsync(buffer, 0, (int)Math.Min(chunk, length - sent));
                            if (read == 0) break;
                            // Copying into an exactly sized array keeps leftover bytes from a
                            // previous, larger chunk out of the base64 text.
                            var dataChunk = new byte[read]; Buffer.BlockCopy(buffer, 0, dataChunk, 0, read);
                            await FileJob(new { operation = "upload", path = RemotePath(relative), data = Convert.ToBase64String(dataChunk), finished = false });
                            sent += read; fileStatus.Text = string.Format("Uploading {0} of {1}: {2}/{3} bytes", index + 1, files.Length, sent, length);
                        }
                    }
                    await FileJob(new { operation = "upload", path = RemotePath(relative), finished = true });
                }
                await ListFiles(); fileStatus.Text = "Upload complete.";
            }
            catch (Exception exception) { fileStatus.Text = "Upload stopped: " + exception.Message; try { await ListFiles(); } catch { } }
        }

        /// <summary>
        /// Needs a selected row whose Tag is a dictionary with a "name" entry. That name is sent as
        /// the path.
        /// </summary>
        private async Task RemoteOperation(string operation)
        {
            if (fileList.CurrentRow == null || fileList.CurrentRow.Tag == null) { fileStatus.Text = "Select an item first."; return; }
            var item = (Dictionary<string, object>)fileList.CurrentRow.Tag;
            string destination = null;
            if (operation != "delete")
            {
                using (var form = new Form { Text = operation == "copy" ? "Copy" : "Move", Width = 480, Height = 150, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
                {
                    var label = new Label { Text = "New client-relative path, or leave blank to ask for a client file or folder.", Dock = DockStyle.Top }; var box = new TextBox { Dock = DockStyle.Top, Text = remoteFolder.Text }; var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                    form.Controls.Add(ok); form.Controls.Add(box); form.Controls.Add(label); form.AcceptButton = ok;
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    // A blank entry sends a null destination, which the dialog text describes as
                    // asking the client to pick a file or folder.
                    destination = string.IsNullOrWhiteSpace(box.Text) ? null : box.Text;
                }
            }
            // For "delete" the destination stays null because no dialog is shown.
            await FileJob(new { operation, path = item["name"], destination });
            await ListFiles();
        }
        private void CloseViewer(object s, EventArgs e)
        {
            Close();
        }

        private void ToggleMaximized(object s, EventArgs e)
        {
            WindowState = WindowState == FormWindowState.Maximized
                ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        private void ShowFiles(object s, EventArgs e)
        {
            // The window is built only once. Its FormClosing handler hides it instead of closing
            // unless closing is set, so the list, paths and status survive between openings.
            if (filesWindow == null)
            {
                filesWindow = new Form { Text = "MireVio - Session Files", Icon = BrandIcon, Width = 900, Height = 740, MinimumSize = new Size(760, 580), Font = Font, BackColor = SupportTheme.Canvas, ForeColor = SupportTheme.Ink, StartPosition = FormStartPosition.CenterParent };
                Control page = FilePage(); page.Dock = DockStyle.Fill; filesWindow.Controls.Add(page); filesWindow.Controls.Add(SupportTheme.Header("Files in the client-approved workspace"));
                SupportTheme.Apply(filesWindow);
                filesWindow.FormClosing += (sender, args) => { if (!closing) { args.Cancel = true; filesWindow.Hide(); } };
            }
            filesWindow.Show(this); filesWindow.BringToFront();
        }
        private async void SendNotesToChat(object s, EventArgs e)
        {
            // Nothing is sent unless the button currently reads "Send" and the notes box has
            // non-blank text. The box is cleared only after queuing succeeds.
            if (sendChat.Text != "Send" || string.IsNullOrWhiteSpace(notes.Text)) return;
            try { await QueueInput(new Dictionary<string, object> { { "action", "chat" }, { "text", notes.Text.Trim() } }); notes.Clear(); } catch (Exception ex) { screen.Status = ex.Message; }
        }

        private async void ToggleDrawingMode(object s, EventArgs e)
        {
            // Requests the opposite of the current modern flag. The visible mode follows once the
            // setting is accepted.
            try { await Change(new Dictionary<string, object> { { "drawingMode", !modern } }); } catch (Exception ex) { screen.Status = ex.Message; }
        }

        private async void ResetDrawing(object s, EventArgs e)
        {
            // Ignored outside modern mode or while a shape is being dragged. Otherwise it clears
            // the preview and restarts step numbering at 1.
            if (!modern || drawStart.HasValue) return;
            screen.SetPreview(null); nextStep = 1;
            try { await CancelDrawing(); } catch (Exception x) { screen.Status = x.Message; }
        }

        private void MessageKeyDown(object s, KeyEventArgs e)
        {
            // Suppressing the key stops the text box from handling Return itself, and PerformClick
            // runs sendChat's click handlers instead.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; sendChat.PerformClick(); }
        }

        private void ExportNotes(object s, EventArgs e)
        {
            using (var dialog = new SaveFileDialog { Filter = "Text file|*.txt", FileName = "MireVio-support-notes.txt" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The export has a title line, then a Chat section from savedChat, then a Notes
                // section from the notes box, all in UTF-8.
                File.WriteAllText(dialog.FileName, "MireVio support session\r\n\r\nChat\r\n" + savedChat + "\r\nNotes\r\n" + notes.Text, Encoding.UTF8);
            }
        }

        private void ScreenMouseMove(object s, MouseEventArgs e)
        {
            // While dragging, the preview is redrawn from drawStart to the pointer. Otherwise,
            // with the pointer tool and input enabled, only moves inside the frame are stored in
            // latestMove.
            if (active && modern && drawStart.HasValue) { screen.SetPreview(Shape(drawStart.Value, e.Location)); return; }
            if (active && modern && tool.SelectedIndex == 0 && input.Checked && screen.FrameBounds.Contains(e.Location)) latestMove = e.Location;
        }

        private async void StartDrawing(object s, MouseEventArgs e)
        {
            // Only a left-button press with a drawing tool (index above 0) starts a shape.
            if (active && modern && tool.SelectedIndex > 0 && e.Button == MouseButtons.Left) drawStart = e.Location;
        }

        private async void ScreenKeyPress(object s, KeyPressEventArgs e)
        {
            // Keys are forwarded only in an active session when no drawing tool is selected.
            // Characters below 32, such as Enter and Backspace, are not sent from here.
            if (!active || (modern && tool.SelectedIndex > 0)) return;
            if (e.KeyChar >= 32)
                try { await QueueInput(new Dictionary<string, object> { { "action", "key" }, { "text", new string(e.KeyChar, 1) } }); }
                catch (Exception exception) { screen.Status = exception.Message; }
        }

        private async void AddNote(object s, EventArgs e)
        {
            if (active && modern)
            {
                string note = null;
                using (var form = new Form { Text = "Add a timestamped note", Width = 480, Height = 150, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
                {
                    var label = new Label { Text = "This technician note stays on this computer and is exported with notes for your records.", Dock = DockStyle.Top }; var box = new TextBox { Dock = DockStyle.Top, Text = notes.Text }; var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                    form.Controls.Add(ok); form.Controls.Add(box); form.Controls.Add(label); form.AcceptButton = ok;
                    if (form.ShowDialog(this) == DialogResult.OK) note = box.Text;
                }
                // The trimmed note replaces the notes box and is also queued as a chat action.
                if (!string.IsNullOrWhiteSpace(note)) { notes.Text = note.Trim(); await QueueInput(new Dictionary<string, object> { { "action", "chat" }, { "text", notes.Text } }); }
            }
        }

        /// <summary>
        /// The tooltip text depends on whether input is checked.
        /// </summary>
        private void ShowInputHint(object s, EventArgs e) { hints.SetToolTip(screen, input.Checked ? "The client sees your pointer and annotations." : "Pointer hidden; click Control this screen to take the mouse. Press Ctrl+Alt+End to release."); }

        private void ViewerClosed(object s, FormClosedEventArgs e)
        {
            // Cancels life first, before the timer and window resources are released.
            life.Cancel();
            pointerTimer.Stop(); pointerTimer.Dispose();
            // filesWindow was only ever hidden, so it has to be disposed here explicitly.
            if (filesWindow != null) filesWindow.Dispose();
            hints.Dispose(); api.Dispose(); screen.Replace(null);
        }
    }
}
