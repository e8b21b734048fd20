/*
 * Event handlers for a remote-session viewer window, forwarding operator actions to endpoints
 * under path through api, with every request cancelled by life.Token. Settings handlers for
 * monitor, quality and input blocking go through Change, and skip while binding is set or the
 * session is inactive or not modern. Annotation drawing spans two handlers: mouse down records
 * drawStart and shows a preview, and mouse up posts the finished shape. Ordinary pointer input
 * goes to SendButton on modern sessions, or is queued as a left click otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
static partial class SupportDesktop
{
    sealed partial class ViewerWindow : Form
    {
        async void OpenChat()
        {
            // The button stays disabled during the request and is re-enabled only if the session
            // is still active and modern; the disposal check covers the window closing mid-await.
            openClientChat.Enabled = false;
            try { await api.Send(path + "/chat-open", new { }, life.Token); }
            catch (Exception ex) { chat.AppendText("Chat request failed: " + ex.Message + Environment.NewLine); }
            finally { if (!openClientChat.IsDisposed) openClientChat.Enabled = active && modern; }
        }

        async void MonitorChanged(object sender, EventArgs e)
        {
            if (binding || !active || !modern) return;
            // Index 0 sends "primary", index 1 sends "all", and any later index sends a monitor
            // number offset by two, so index 3 sends "1".
            string mode = monitors.SelectedIndex == 0 ? "primary" : monitors.SelectedIndex == 1 ? "all" : (monitors.SelectedIndex - 2).ToString();
            await Change(new { monitor = mode });
        }

        async void QualityChanged(object sender, EventArgs e)
        {
            if (binding || !active || !modern) return;
            // The array order must match the order of the quality list items.
            string[] modes = { "normal", "low", "grayscale", "reduced" };
            await Change(new { quality = modes[quality.SelectedIndex] });
        }

        async void BlockInputChanged(object sender, EventArgs e)
        {
            if (binding || !active || !modern) return;
            await Change(new { blockInput = block.Checked });
        }

        async void SendMessage(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(message.Text)) return;
            sendChat.Enabled = false;
            // The box is cleared only after a successful send, so failed text remains for another
            // try.
            try { await api.Send(path + "/chat", new { text = message.Text }, life.Token); message.Clear(); }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { if (!sendChat.IsDisposed) sendChat.Enabled = active && modern; }
        }

        async void NextStep(object sender, EventArgs e)
        {
            await Change(new { monitor = "next" });
        }

        async void ClearAnnotations(object sender, EventArgs e)
        {
            // Local annotations are emptied and step numbering restarts at 1 only after the server
            // accepts the clear.
            try { await CancelDrawing(); await api.Send(path + "/annotations", new { clear = true }, life.Token); screen.SetAnnotations(new object[] { }); nextStep = 1; }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        async void SaveNotes(object sender, EventArgs e)
        {
            try { await api.Send(path + "/notes", new { text = notes.Text }, life.Token); status.Text = "Notes saved for this session. Export to keep a local copy."; }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        async void MouseUpDrawing(object sender, MouseEventArgs e)
        {
            // Capture is released first, on every path, including early returns.
            screen.Capture = false;
            if (!active || screen.Frame == null) return;
            if (tool.SelectedIndex > 0)
            {
                if (drawStart.HasValue && e.Button == MouseButtons.Left)
                {
                    var shape = Shape(drawStart.Value, e.Location);
                    drawStart = null; annotationPosting = true;
                    try
                    {
                        while (previewSending && !closing) await System.Threading.Tasks.Task.Delay(20, life.Token);
                        var saved = await api.Document(path + "/annotations", shape, life.Token);
                        // A zero or missing revision leaves nothing to wait for, so the preview
                        // goes at once; otherwise it stays while awaitingAnnotation holds that
                        // revision.
                        awaitingAnnotation = Number(saved, "annotationRevision", 0L);
                        if (awaitingAnnotation == 0) screen.SetPreview(null);
                    }
                    catch (Exception ex) { screen.SetPreview(null); status.Text = ex.Message; }
                    finally { annotationPosting = false; }
                }
                return;
            }
            if (modern) await SendButton(e.Button, false, e.Location);
        }

        async void ScreenMouseClick(object sender, MouseEventArgs e)
        {
            // Legacy sessions only get left clicks inside the frame, mapped into frame
            // coordinates.
            if (modern || e.Button != MouseButtons.Left || !screen.FrameBounds.Contains(e.Location)) return;
            var p = Coordinates(e.Location);
            await QueueInput(new Dictionary<string, object> { {"kind","click"}, {"x",p.X}, {"y",p.Y} });
        }

        async void MouseDownDrawing(object sender, MouseEventArgs e)
        {
            screen.Focus();
            if (!active || screen.Frame == null || !screen.FrameBounds.Contains(e.Location)) return;
            if (tool.SelectedIndex > 0)
            {
                // Tool 3 needs drawingV2 on the target.
                if (tool.SelectedIndex == 3 && !drawingV2) { status.Text = "Update the target agent for arrows, colours and numbered steps."; return; }
                // A new shape starts only when no post is pending; capture keeps mouse up arriving
                // even off the control.
                if (e.Button == MouseButtons.Left && !annotationPosting) { drawStart = e.Location; screen.Capture = true; screen.SetPreview(Shape(e.Location, e.Location)); }
                return;
            }
            if (!modern) return;
            screen.Capture = true;
            await SendButton(e.Button, true, e.Location);
        }

        async void ViewerClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            await CancelDrawing();
            // Any pending move is discarded so it cannot follow the release queued below.
            latestMove = null;
            if (!active || !modern) return;
            await QueueInput(new Dictionary<string, object> { {"kind","release"} });
        }
    }
}
