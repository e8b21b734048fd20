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
        private Dictionary<string, object> Shape(Point start, Point end)
        {
            PointF first = Coordinates(start), last = Coordinates(end);
            var shape = new Dictionary<string, object> { { "kind", tool.SelectedIndex == 3 ? "arrow" : tool.SelectedIndex == 1 ? "highlight" : "circle" }, { "x", first.X }, { "y", first.Y }, { "x2", last.X }, { "y2", last.Y }, { "revision", frameRevision } };
            if (drawingV2)
            {
                shape["color"] = new[] { "#EF4444", "#F59E0B", "#22C55E", "#3B82F6", "#FFFFFF", "#111827" }[drawingColour.SelectedIndex];
                shape["numbered"] = numberSteps.Checked;
                shape["number"] = numberSteps.Checked ? nextStep : 0;
            }
            return shape;
        }

        private async Task CancelDrawing()
        {
            try
            {
                await api.Post("/drawing/cancel", new Dictionary<string, object> { { "revision", frameRevision } });
                screen.ClearPreview();
                nextStep = 1;
            }
            catch (Exception exception) { screen.Status = "Session error: " + exception.Message; }
        }

        private PointF Coordinates(Point point)
        {
            Rectangle bounds = screen.FrameBounds;
            return new PointF(
                (float)Math.Max(0, Math.Min(1, (double)(point.X - bounds.Left) / Math.Max(1, bounds.Width - 1))),
                (float)Math.Max(0, Math.Min(1, (double)(point.Y - bounds.Top) / Math.Max(1, bounds.Height - 1))));
        }

        private async Task MouseButton(MouseButtons button, bool down, Point position)
        {
            if (!active || modern || !input.Checked || !screen.FrameBounds.Contains(position)) return;
            try
            {
                var payload = Pointer(position);
                payload["button"] = button == MouseButtons.Right ? "right" : button == MouseButtons.Middle ? "middle" : "left";
                payload["down"] = down;
                await api.Post("/input", payload);
            }
            catch (Exception exception) { screen.Status = "Input error: " + exception.Message; }
        }

        private async Task QueueInput(Dictionary<string, object> payload)
        {
            try { await api.Post("/input", payload); }
            catch (Exception exception) { screen.Status = "Input error: " + exception.Message; }
        }

        private async Task Change(object settings)
        {
            try
            {
                await api.Post("/settings", settings);
            }
            catch (Exception exception) { screen.Status = "Setting not accepted: " + exception.Message; }
        }

        private async Task Watch()
        {
            while (active && !closing)
            {
                try
                {
                    screen.ShowImage((await api.Poll()).ToArray());
                    await Task.Delay(80, life.Token);
                }
                catch (TaskCanceledException) { return; }
                catch (Exception exception)
                {
                    screen.Replace(null);
                    screen.Status = api.ExpiredMessage ?? (closing ? "Session closed." : "Connection paused: " + exception.Message);
                    active = false;
                    if (closing) return;
                    Control traffic = new Label { Text = "Session paused. The screen will return when the beacon is back.", Dock = DockStyle.Top, Height = 38, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold), BackColor = Color.MistyRose, Margin = new Padding(0) };
                    traffic.Padding = new Padding(12, 0, 0, 0);
                    Controls.Add(traffic);
                    await Task.Delay(2500);
                    try { await api.Reconnect(); active = true; traffic.Dispose(); screen.Status = ""; }
                    catch { if (!closing) { screen.Status = api.ExpiredMessage == null ? "Still trying to reconnect..." : api.ExpiredMessage; return; } }
                }
            }
        }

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
            Action<string, Func<Task>> add = (text, action) => { var button = new Button { Text = text, AutoSize = true }; button.Click += async (s, e) => await action(); fileButtons.Controls.Add(button); };
            add("Open file workspace", () => Watch());
            add("Choose file...", () => { using (var dialog = new OpenFileDialog()) { if (dialog.ShowDialog(this) == DialogResult.OK) { sourcePath.Text = dialog.FileName; sourceIsFolder = false; } } return Task.FromResult(0); });
            add("Choose folder...", () => { using (var dialog = new FolderBrowserDialog { Description = "Choose the source folder to upload" }) { if (dialog.ShowDialog(this) == DialogResult.OK) { sourcePath.Text = dialog.SelectedPath; sourceIsFolder = true; } } return Task.FromResult(0); });
            add("Upload", () => UploadSelection());
            add("Refresh folder", () => ListFiles());
            add("Up", async () => { await FileJob(new { operation = "list", path = RemotePath("..") }); await ListFiles(); });
            add("Copy...", () => RemoteOperation("copy"));
            add("Move...", () => RemoteOperation("move"));
            add("Recycle...", () => RemoteOperation("delete"));
            add("Close workspace", async () => { await FileJob(new { operation = "close" }); fileList.Rows.Clear(); FilesWindowChanged(false); fileStatus.Text = "Workspace closed."; });
            fileList.CellDoubleClick += async (s, e) => { if (e.RowIndex < 0 || fileList.Rows[e.RowIndex].Tag == null) return; var entry = (Dictionary<string, object>)fileList.Rows[e.RowIndex].Tag; if ((bool)entry["isDirectory"]) { remoteFolder.Text = Relative(remoteFolder.Text, entry["name"].ToString()); await ListFiles(); } };
            var cancel = new Button { Text = "Cancel upload", Dock = DockStyle.Bottom, AutoSize = true }; cancel.Click += (s, e) => { cancelUpload = true; fileStatus.Text = "Cancelling after the current chunk; completed files remain in the workspace."; };
            page.Controls.Add(fileList); page.Controls.Add(fileStatus); page.Controls.Add(cancel); page.Controls.Add(fileButtons); page.Controls.Add(topControls);
            return page;
        }
        private static string Relative(string folder, string name) { return string.IsNullOrWhiteSpace(folder) ? name : folder.Trim('/') + "/" + name; }

        private async Task<Dictionary<string, object>> FileJob(object body)
        {
            Dictionary<string, object> response = await api.Post("/files", body);
            if (response != null && response.ContainsKey("error")) throw new InvalidOperationException((string)response["error"]);
            return response;
        }

        private async Task ListFiles()
        {
            var response = await FileJob(new { operation = "list", path = string.IsNullOrWhiteSpace(remoteFolder.Text) ? null : remoteFolder.Text });
            fileList.Rows.Clear();
            FilesWindowChanged(true);
            if (response != null && response.ContainsKey("entries"))
                foreach (var entry in (object[])response["entries"])
                {
                    var item = (Dictionary<string, object>)entry;
                    int row = fileList.Rows.Add(item["name"], (bool)item["isDirectory"] ? "folder" : "file", item["size"]);
                    fileList.Rows[row].Tag = item;
                }
            fileStatus.Text = response != null && response.ContainsKey("path") ? "Client path: " + response["path"] : "";
        }

        private async Task UploadSelection()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath.Text)) { fileStatus.Text = "Choose a source file or folder first."; return; }
                cancelUpload = false;
                var files = sourceIsFolder ? Directory.GetFiles(sourcePath.Text, "*", SearchOption.AllDirectories) : new[] { sourcePath.Text };
                const int chunk = 64 * 1024;
                for (int index = 0; index < files.Length; index++)
                {
                    var file = files[index]; var length = new FileInfo(file).Length;
                    string relative = sourceIsFolder ? file.Substring(sourcePath.Text.TrimEnd('\\', '/').Length).TrimStart('\\', '/') : Path.GetFileName(file);
                    await FileJob(new { operation = "upload", path = RemotePath(relative), finished = false });
                    using (var stream = File.OpenRead(file))
                    {
                        var buffer = new byte[chunk];
                        for (long sent = 0; sent < length; )
                        {
                            if (cancelUpload) throw new OperationCanceledException("Upload cancelled by technician");
                            int read = await stream.ReadAsync(buffer, 0, (int)Math.Min(chunk, length - sent));
                            if (read == 0) break;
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
                    destination = string.IsNullOrWhiteSpace(box.Text) ? null : box.Text;
                }
            }
            await FileJob(new { operation, path = item["name"], destination });
            await ListFiles();
        }
        private void fq(object s, EventArgs e)
        {
            Close();
        }

        private void fr(object s, EventArgs e)
        {
            WindowState = WindowState == FormWindowState.Maximized
                ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        private async void fs(object s, EventArgs e)
        {
            try
            {
                screen.Status = "Downloading expert select from this PC...";
                ExpertCapabilities local = ExpertCapabilities.Capture();
                screen.Status = local.NativeAvailable ? "Confirmed. Native Select should open shortly..." : "Confirmed. MireVio Select should open shortly...";
                var payload = new Dictionary<string, object>(local.Payload());
                payload["action"] = "open"; payload["sessionId"] = api.SessionIdForDesktop;
                await api.Post("/expert-select", payload);
                screen.Status = api.ExpiredMessage != null
                    ? api.ExpiredMessage
                    : (local.NativeAvailable ? "Native Select is open; waiting for acknowledgement..." : "MireVio Select is open; waiting for acknowledgement...");
            }
            catch (Exception exception) { screen.Status = "Could not start expert select on the client PC: " + exception.Message; }
        }

        private void ft(object s, EventArgs e)
        {
            if (filesWindow == null)
            {
                filesWindow = new Form { Text = "MireVio - Session Files", Icon = BrandIcon, Width = 900, Height = 740, MinimumSize = new Size(760, 580), Font = Font, BackColor = SupportTheme.Canvas, ForeColor = SupportTheme.Ink, StartPosition = FormStartPosition.CenterParent };
                Control page = FilePage(); page.Dock = DockStyle.Fill; filesWindow.Controls.Add(page); filesWindow.Controls.Add(SupportTheme.Header("Files in the client-approved workspace"));
                SupportTheme.Apply(filesWindow);
                filesWindow.FormClosing += (sender, args) => { if (!closing) { args.Cancel = true; filesWindow.Hide(); } };
            }
            filesWindow.Show(this); filesWindow.BringToFront();
        }
        private async void fu(object s, EventArgs e)
        {
            try { await ChatAsync("Client", "Client asked for help", ""); } catch (Exception ex) { screen.Status = ex.Message; }
        }

        private async void fv(object s, EventArgs e)
        {
            if (sendChat.Text != "Send" || string.IsNullOrWhiteSpace(notes.Text)) return;
            try { await QueueInput(new Dictionary<string, object> { { "action", "chat" }, { "text", notes.Text.Trim() } }); notes.Clear(); } catch (Exception ex) { screen.Status = ex.Message; }
        }

        private async void fw(object s, EventArgs e)
        {
            try { await Change(new Dictionary<string, object> { { "drawingMode", !modern } }); } catch (Exception ex) { screen.Status = ex.Message; }
        }

        private async void fx(object s, EventArgs e)
        {
            try { await ObserverAsync(true); } catch (Exception ex) { screen.Status = ex.Message; }
        }

        private async void fy(object s, EventArgs e)
        {
            try { await ObserverAsync(false); } catch (Exception ex) { screen.Status = ex.Message; }
        }

        private async void fz(object s, EventArgs e)
        {
            if (!modern || drawStart.HasValue) return;
            screen.SetPreview(null); nextStep = 1;
            try { await CancelDrawing(); } catch (Exception x) { screen.Status = x.Message; }
        }

        private void ga(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; sendChat.PerformClick(); }
        }

        private async void gb(object s, EventArgs e)
        {
            try
            {
                if (!(await api.Get())["controlEnabled"].Equals(true))
                {
                    screen.Status = "The client is still viewing only. A direct file transfer needs the client's explicit control approval.";
                    return;
                }
                await FileJob(new { operation = "list", path = "." }); FilesWindowChanged(true);
                ft(s, e);
                if (fileList.Rows.Count == 0) await ListFiles();
            }
            catch (Exception ex) { screen.Status = ex.Message; }
        }

        private void gc(object s, EventArgs e)
        {
            using (var dialog = new SaveFileDialog { Filter = "Text file|*.txt", FileName = "MireVio-support-notes.txt" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                File.WriteAllText(dialog.FileName, "MireVio support session\r\n\r\nChat\r\n" + savedChat + "\r\nNotes\r\n" + notes.Text, Encoding.UTF8);
            }
        }

        private async void gd(object s, EventArgs e)
        {
            try
            {
                Dictionary<string,object> session = new Dictionary<string,object>(Support.UnprotectSession(File.ReadAllText(path)));
                session["sessionId"] = api.SessionIdForDesktop;
                session["technicianName"] = notes.Text.Trim();
                Support.ProtectSession(session, path);
                screen.Status = "Name saved. It will appear on the next check-in.";
            }
            catch (Exception exception) { screen.Status = exception.Message; }
        }

        private void ge(object s, MouseEventArgs e)
        {
            if (active && modern && drawStart.HasValue) { screen.SetPreview(Shape(drawStart.Value, e.Location)); return; }
            if (active && modern && tool.SelectedIndex == 0 && input.Checked && screen.FrameBounds.Contains(e.Location)) latestMove = e.Location;
        }

        private async void gf(object s, MouseEventArgs e)
        {
            if (active && modern && tool.SelectedIndex > 0 && e.Button == MouseButtons.Left) drawStart = e.Location;
        }

        private async void gg(object s, MouseEventArgs e)
        {
            if (active && modern && tool.SelectedIndex > 0 && drawStart.HasValue)
            {
                Point start = drawStart.Value; drawStart = null;
                try
                {
                    if (tool.SelectedIndex == 4)
                    {
                        await api.Post("/drawing/begin", new Dictionary<string,object>{ {"revision", frameRevision}, {"type", numberSteps.Checked ? "step" : "text"}, {"color", drawingColour.SelectedIndex}, {"x", Coordinates(e.Location).X}, {"y", Coordinates(e.Location).Y}, {"number", numberSteps.Checked ? nextStep++ : 0}});
                        screen.SetPreview(null); screen.Status = "Type annotation, then press Enter. Esc cancels.";
                        return;
                    }
                    await api.Post("/drawing", Shape(start, e.Location));
                    screen.SetPreview(null);
                }
                catch (Exception exception) { screen.Status = "Annotation error: " + exception.Message; }
            }
        }

        private async void gh(object s, MouseEventArgs e) { await MouseButton(e.Button, true, e.Location); }
        private async void gi(object s, MouseEventArgs e) { await MouseButton(e.Button, false, e.Location); }

        private async void gj(object s, KeyPressEventArgs e)
        {
            if (!active || (modern && tool.SelectedIndex > 0)) return;
            if (e.KeyChar >= 32)
                try { await QueueInput(new Dictionary<string, object> { { "action", "key" }, { "text", new string(e.KeyChar, 1) } }); }
                catch (Exception exception) { screen.Status = exception.Message; }
        }

        private async void gk(object s, KeyEventArgs e)
        {
            try
            {
                if (modern && tool.SelectedIndex == 4 && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape))
                {
                    await api.Post("/drawing/caption", new Dictionary<string,object>{ { "cancel", e.KeyCode == Keys.Escape } }); e.SuppressKeyPress = true; return;
                }
                if (!active || (modern && tool.SelectedIndex > 0)) return;
                string name = null;
                switch (e.KeyCode) { case Keys.Back: name = "backspace"; break; case Keys.Enter: name = "enter"; break; case Keys.Tab: name = "tab"; break; case Keys.Escape: name = "escape"; break; }
                if (name != null) { e.SuppressKeyPress = true; await QueueInput(new Dictionary<string, object> { { "action", "key" }, { "key", name } }); }
            }
            catch (Exception exception) { screen.Status = exception.Message; }
        }

        private async void gl(object s, EventArgs e)
        {
            if (active && api != null) await api.Post("/session/resync", null);
        }

        private async void gm(object s, EventArgs e) { if (active && modern) { await ClearAnnotations(); screen.ClearPreview(); } }
        private async void gn(object s, EventArgs e)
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
                if (!string.IsNullOrWhiteSpace(note)) { notes.Text = note.Trim(); await QueueInput(new Dictionary<string, object> { { "action", "chat" }, { "text", notes.Text } }); }
            }
        }

        private void go(object s, EventArgs e) { bool enabled = input.Checked; hints.SetToolTip(screen, enabled ? "The client sees your pointer and annotations." : "Pointer hidden; click Control this screen to take the mouse. Press Ctrl+Alt+End to release."); }
        private void gp(object s, EventArgs e) { screen.Selection = null; screen.SelectionSet = null; screen.ClearPreview(); }

        private async void gq(object s, FormClosingEventArgs e)
        {
            if (closing || api == null) return;
            closing = true;
            try { await api.Post("/session/close"); closing = true; screen.Replace(null); screen.Status = "Session closed. Closing window..."; await Task.Delay(1200); }
            catch (Exception) { screen.Status = "Could not notify the client; closing anyway."; screen.ShowImage(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8AARAAC/wH+33t2XwAAAABJRU5ErkJggg==")); await Task.Delay(800); }
            finally { life.Cancel(); active = false; }
        }

        private void gr(object s, FormClosedEventArgs e)
        {
            life.Cancel();
            pointerTimer.Stop(); pointerTimer.Dispose();
            if (filesWindow != null) filesWindow.Dispose();
            hints.Dispose(); api.Dispose(); screen.Replace(null);
        }
    }
}
