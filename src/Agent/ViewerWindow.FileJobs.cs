/*
 * Runs remote file actions for the viewer's file workspace: browsing folders, listing entries,
 * uploading local files or folder trees, and delete, rename, move or copy on one selected entry.
 * Every remote action goes through FileJob, which starts a job at the session's files endpoint and
 * polls that same endpoint until the job completes, fails or expires. Upload first walks and
 * checks the whole local source, then asks for confirmation, creates folders, and only then sends
 * files in chunks. fileBusy, cancelUpload and the fileStatus label are shared with the rest of the
 * window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static partial class SupportDesktop
{
    private sealed partial class ViewerWindow : Form
    {
        /// <summary>
        /// Reacts to a grid cell event; header clicks arrive with RowIndex -1 and are ignored, as
        /// are rows whose type column is not "Folder". fileBusy stops a second navigation from
        /// starting while one listing is still in flight.
        /// </summary>
        private async void OpenFolder(object sender, DataGridViewCellEventArgs e)
        {
            if (fileBusy || e.RowIndex < 0 || !active) return;
            var row = fileList.Rows[e.RowIndex];
            if ((string)row.Cells[1].Value != "Folder") return;
            fileBusy = true;
            // The folder text is changed before listing, so after a failed listing the box keeps
            // the new path and the error appears in the status line.
            try { remoteFolder.Text = Relative(remoteFolder.Text, (string)row.Cells[0].Value); await ListFiles(); }
            catch (Exception ex) { fileStatus.Text = ex.Message; }
            finally { fileBusy = false; }
        }
        /// <summary>
        /// Sends the body once to start a job, then polls with a null body. The loop allows 1220
        /// polls 100 ms apart, which is at least about 122 seconds of delay before giving up.
        /// </summary>
        private async Task<Dictionary<string, object>> FileJob(object body)
        {
            if (!active || !modern || !control) throw new IOException("An active control session is required.");
            var start = await api.Document(path + "/files", body, life.Token);
            var id = Field(start, "id");
            for (var i = 0; i < 1220; i++)
            {
                await Task.Delay(100, life.Token);
                if (!active || closing) throw new IOException("Session ended; file operation stopped.");
                var current = await api.Document(path + "/files", null, life.Token);
                // A different id means another job has replaced this one on the server, so its
                // result must not be taken as ours.
                if (Field(current, "id") != id) throw new IOException("The file operation changed. Refresh before retrying.");
                var state = Field(current, "state");
                if (state == "completed") return Map(current, "result");
                if (state == "failed") throw new IOException(Field(Map(current, "result"), "error"));
                if (state == "expired") throw new IOException("File operation timed out. Check with the client before retrying.");
            }
            throw new IOException("File operation timed out. Check with the client before retrying.");
        }
        /// <summary>
        /// Replaces the grid contents with the entries of the result map; an entry without a size
        /// shows 0.
        /// </summary>
        private async Task ListFiles()
        {
            if (!fileReady) throw new IOException("Open the file workspace first.");
            var data = await FileJob(new { operation = "list", path = remoteFolder.Text });
            fileList.Rows.Clear();
            foreach (Dictionary<string, object> entry in Items(data, "entries"))
                fileList.Rows.Add(Field(entry, "name"), Field(entry, "type"), Number(entry, "size", 0));
            fileStatus.Text = "Client workspace: " + Field(data, "folder") + ". " + fileList.Rows.Count + " entries. Uploads never overwrite existing files.";
        }
        private async Task UploadFiles()
        {
            // The flag is cleared at the start so that a cancel from an earlier upload does not
            // stop this one.
            cancelUpload = false;
            if (!fileReady || string.IsNullOrWhiteSpace(sourcePath.Text)) throw new IOException("Choose a source and open the file workspace first.");
            // Trimming the trailing separator turns a root such as "C:\" into "C:", which the
            // length check below rejects. Path.GetDirectoryName also returns null for a root.
            var source = Path.GetFullPath(sourcePath.Text).TrimEnd(Path.DirectorySeparatorChar);
            var target = remoteFolder.Text;
            if (source.Length < 4 || Path.GetDirectoryName(source) == null) throw new IOException("Choose a file or folder rather than a drive root.");
            var files = new List<string>();
            var folders = new List<string>();
            if (sourceIsFolder)
            {
                // Walks the tree depth-first with a stack. A folder is added to folders only when
                // it is popped, which always happens after its parent was popped, so each folder
                // comes after its parent.
                var pending = new Stack<string>();
                pending.Push(source);
                while (pending.Count > 0)
                {
                    var directory = pending.Pop();
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked or cloud folders cannot be uploaded.");
                    folders.Add(directory);
                    if (folders.Count + files.Count > 200) throw new IOException("Upload at most 200 files/folders at once.");
                    foreach (var item in Directory.EnumerateFileSystemEntries(directory))
                    {
                        var attributes = File.GetAttributes(item);
                        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked or cloud files cannot be uploaded.");
                        if ((attributes & FileAttributes.Directory) != 0) pending.Push(item);
                        else files.Add(item);
                        // Folders still waiting on the stack count toward the 200 limit, so a very
                        // wide tree is rejected before it is fully enumerated.
                        if (pending.Count + folders.Count + files.Count > 200) throw new IOException("Upload at most 200 files/folders at once.");
                    }
                }
            }
            else files.Add(source);
            long total = 0;
            foreach (var item in files)
            {
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked files cannot be uploaded.");
                var size = new FileInfo(item).Length;
                // The per-file test runs first; because || short-circuits, an oversized file
                // throws before it is added to the total. For example, five 24 MiB files pass the
                // per-file test, but the fifth brings the total to 120 MiB and throws.
                if (size > 25L * 1024 * 1024 || (total += size) > 100L * 1024 * 1024)
                    throw new IOException("Upload limit: 25 MiB per file and 100 MiB per session.");
            }
            if (MessageBox.Show(this, "Upload " + files.Count + " file(s) to the client's approved folder /" + target + "? Existing files will not be overwritten.",
                "MireVio - Upload", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // Paths are made relative to the source's parent, so the top folder's own name is
            // kept. With source C:\data\logs, the folder C:\data\logs\a becomes "logs/a".
            var parent = Path.GetDirectoryName(source);
            foreach (var directory in folders)
            {
                if (cancelUpload) throw new IOException("Upload cancelled. Completed folders remain in the workspace.");
                var relativeDirectory = directory.Substring(parent.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');
                await FileJob(new { operation = "mkdir", path = Relative(target, relativeDirectory) });
            }
            var uploaded = 0;
            foreach (var file in files)
            {
                if (cancelUpload) throw new IOException("Upload cancelled. Completed files remain in the workspace.");
                var relative = sourceIsFolder ? file.Substring(parent.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/') : Path.GetFileName(file);
                var relativePath = Relative(target, relative);
                var uploadId = Guid.NewGuid().ToString("D");
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Exception failure = null;
                    string digest;
                    using (var checksum = System.Security.Cryptography.SHA256.Create())
                        digest = BitConverter.ToString(await Task.Run(() => checksum.ComputeHash(stream), life.Token)).Replace("-", "").ToLowerInvariant();
                    // The hash left the stream at its end, so it is rewound before the chunk loop
                    // reads it again.
                    stream.Position = 0;
                    // Announces the size and digest before any data is sent. Each later chunk and
                    // the commit refer to the file by the fresh uploadId.
                    await FileJob(new { operation = "upload-start", path = relativePath, uploadId, size = stream.Length, sha256 = digest });
                    try
                    {
                        var buffer = new byte[32 * 1024];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, life.Token)) > 0)
                        {
                            if (cancelUpload) throw new IOException("Upload cancelled. Completed files remain in the workspace.");
                            // After a read, Position is just past the data read, so subtracting
                            // read gives the chunk's start offset. For example, a second 32 KiB
                            // read ends at 65536 and starts at 32768.
                            var offset = stream.Position - read;
                            await FileJob(new { operation = "upload-chunk", uploadId, offset, data = Convert.ToBase64String(buffer, 0, read) });
                            fileStatus.Text = "Uploading " + relative + "  " + stream.Position + " / " + stream.Length + " bytes";
                        }
                        // A file counts as uploaded only after the commit job returns.
                        await FileJob(new { operation = "upload-commit", uploadId });
                        uploaded++;
                    }
                    catch (Exception error)
                    {
                        failure = error;
                    }
                    if (failure != null)
                    {
                        // Remove any partial/cancelled server-side stream.
                        try { await FileJob(new { operation = "upload-abort", uploadId }); } catch {}
                        // Any error from the abort is swallowed, so the caller sees the original
                        // failure or cancellation.
                        throw failure;
                    }
                }
            }
            await ListFiles();
            fileStatus.Text = "Uploaded and verified " + uploaded + " file(s).";
        }
        private async Task FileOperation(string operation)
        {
            // Acts only when exactly one row is selected; otherwise it does nothing.
            if (!fileReady || fileList.SelectedRows.Count != 1) return;
            var row = fileList.SelectedRows[0];
            var name = (string)row.Cells[0].Value;
            var destination = "";
            if (operation == "delete")
            {
                if (MessageBox.Show(this, "Permanently delete " + name + "? Move or copy is safer.", "MireVio - Delete", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            }
            else
            {
                // Builds a small modal prompt for rename, move and copy, prefilled with the
                // current name.
                using (var dialog = new Form { Text = "MireVio - " + operation, Size = new Size(470, 132), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
                {
                    var label = new Label { Text = operation == "rename" ? "New name inside the current folder:" : "Destination relative to approved workspace root:", Location = new Point(12, 14), Size = new Size(430, 20) };
                    var box = new TextBox { Text = name, Location = new Point(14, 40), Size = new Size(440, 24), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
                    var ok = new Button { Text = "Run", DialogResult = DialogResult.OK, Location = new Point(298, 72), Size = new Size(74, 27), Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
                    var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(380, 72), Size = new Size(74, 27), Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
                    dialog.AcceptButton = ok; dialog.CancelButton = cancel; dialog.Controls.AddRange(new Control[] { label, box, ok, cancel });
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    destination = box.Text.Trim();
                    // This check sits outside the try below, so an empty entry reaches the caller
                    // as an exception instead of appearing in the status line.
                    if (destination.Length == 0) throw new IOException("Enter a name or destination.");
                }
            }
            try
            {
                // Rename is sent to the server as a move whose destination is resolved with
                // RemotePath. Move and copy pass the typed destination unchanged, as a path
                // relative to the workspace root.
                var data = await FileJob(new Dictionary<string, string> { { "operation", operation == "rename" ? "move" : operation }, { "path", RemotePath(name) }, { "name", name }, { "destination", operation == "rename" ? RemotePath(destination) : destination } });
                await ListFiles();
                fileStatus.Text = "Done: " + Field(data, "operation");
            }
            catch (Exception error) { fileStatus.Text = error.Message; }
        }
    }
}
