/*
 * Turns the viewer form's mouse, keyboard and focus events into small dictionaries and posts them
 * to the remote session's input path. QueueInput is the shared funnel: callers add to the pending
 * queue, and the sending flag keeps a single drain loop running. Mouse moves are only stored in
 * latestMove, and flushMove later sends the newest one. Drawing previews and cancels go to the
 * annotations path. Closing the form is held back until an end request finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal static partial class SupportDesktop
{
    sealed partial class ViewerWindow : Form
    {
        async void wheel(object sender, MouseEventArgs e)
        {
            if (!modern) return;
            var point = Coordinates(e.Location);
            // The wheel delta is clamped to -1200..1200, so a delta of 1440 is sent as 1200.
            await QueueInput(new Dictionary<string, object> { { "kind", "wheel" }, { "x", point.X }, { "y", point.Y }, { "delta", Math.Max(-1200, Math.Min(1200, e.Delta)) } });
        }

        async void keyPress(object sender, KeyPressEventArgs e)
        {
            // Control characters are left to keyDown, which sends them as named keys.
            if (char.IsControl(e.KeyChar)) return;
            e.Handled = true;
            await QueueInput(new Dictionary<string, object> { { "kind", "text" }, { "text", e.KeyChar.ToString() } });
        }

        async void keyDown(object sender, KeyEventArgs e)
        {
            // Return and Back are renamed to match keyCodes, and other keys use their enum name. A
            // key is sent only if it is listed and has no modifiers. SuppressKeyPress stops
            // keyPress from sending it again as text.
            var key = e.KeyCode == Keys.Return ? "Enter" : e.KeyCode == Keys.Back ? "Backspace" : e.KeyCode.ToString();
            if (!keyCodes.ContainsKey(key) || e.Modifiers != Keys.None) return;
            e.SuppressKeyPress = true;
            await QueueInput(new Dictionary<string, object> { { "kind", "key" }, { "key", key } });
        }

        async void leave(object sender, EventArgs e)
        {
            if (!active || !modern) return;
            // An unfinished stroke is cancelled and any stored move is dropped before the release
            // is sent.
            if (drawStart.HasValue) await CancelDrawing();
            latestMove = null;
            await QueueInput(new Dictionary<string, object> { { "kind", "release" } });
        }

        async void inputChanged(object sender, EventArgs e)
        {
            // This runs only when input is switched off. It posts directly because QueueInput
            // rejects everything while input is unchecked.
            if (input.Checked || !active || !modern) return;
            latestMove = null;
            pending.Clear();
            try { await api.Send(path + "/input", new { kind = "release" }, life.Token); } catch { }
        }

        async void flushMove(object sender, EventArgs e)
        {
            // While a send is in flight, latestMove is kept, so a later call still sends the
            // newest position.
            if (!latestMove.HasValue || sending || !active || !modern || !input.Checked) return;
            var current = Coordinates(latestMove.Value);
            latestMove = null;
            await QueueInput(new Dictionary<string, object> { { "kind", "move" }, { "x", current.X }, { "y", current.Y } });
        }

        async void sendPreview()
        {
            // Previews are sent at most once per 120 units of Now, and previewSending prevents
            // overlapping requests.
            if (!drawStart.HasValue || screen.Preview == null || !drawingV2 || previewSending || SupportDesktop.Now - lastPreviewSent < 120) return;
            previewSending = true;
            lastPreviewSent = SupportDesktop.Now;
            try
            {
                // The preview is copied so that adding the preview flag leaves screen.Preview
                // unchanged.
                var preview = new Dictionary<string, object>(screen.Preview);
                preview["preview"] = true;
                await api.Send(path + "/annotations", preview, life.Token);
            }
            catch { }
            finally
            {
                previewSending = false;
            }
        }

        async void shown(object sender, EventArgs e)
        {
            pointerTimer.Start();
            await Connect();
        }

        async void closingWindow(object sender, FormClosingEventArgs e)
        {
            if (ended) return;
            // The first close is cancelled. The end request uses CancellationToken.None because
            // life is already cancelled. Setting ended then lets the second Close pass.
            e.Cancel = true;
            if (closing) return;
            closing = true;
            life.Cancel();
            pointerTimer.Stop();
            try { await api.Send(path + "/end", new Dictionary<string, object>(), CancellationToken.None); } catch { }
            ended = true;
            Close();
        }

        async Task CancelDrawing()
        {
            // had records whether a stroke existed before local state is reset, which always
            // happens.
            bool had=drawStart is Point || screen.Preview!=null; drawStart=null; screen.Capture=false; screen.SetPreview(null); awaitingAnnotation=0;
            if (!had || !active || !modern || !drawingV2) return;
            try
            {
                while (previewSending && !closing) await Task.Delay(20, life.Token);
                await api.Send(path + "/annotations", new { cancel = true }, life.Token);
            }
            catch { }
        }

        async Task SendButton(MouseButtons button, bool down, Point position)
        {
            // Buttons other than left, right and middle are ignored.
            if (button != MouseButtons.Left && button != MouseButtons.Right && button != MouseButtons.Middle) return;
            var current = Coordinates(position);
            latestMove = null;
            await QueueInput(new Dictionary<string, object> { { "kind", "button" }, { "button", button == MouseButtons.Right ? "right" : button == MouseButtons.Middle ? "middle" : "left" }, { "down", down }, { "x", current.X }, { "y", current.Y } });
        }

        async Task QueueInput(Dictionary<string, object> payload)
        {
            if (closing || !active || !control || !input.Checked || screen.Frame == null) return;
            if (modern) payload["revision"] = frameRevision;
            // With 24 items queued, a release or button-up clears the backlog and is still
            // enqueued, so the remote side is not left pressed. Any other input is dropped.
            if (pending.Count >= 24)
            {
                if (Field(payload, "kind") == "release" || Field(payload, "kind") == "button" && !Flag(payload, "down"))
                    pending.Clear();
                else
                {
                    status.Text = "Input queue is busy; waiting for the connection.";
                    return;
                }
            }
            pending.Enqueue(payload);
            // Only the first caller drains the queue, and later callers just enqueue.
            if (sending) return;
            sending = true;
            try
            {
                while (!closing && active && input.Checked && pending.Count > 0)
                    await api.Send(path + "/input", pending.Dequeue(), life.Token);
            }
            catch (Exception e)
            {
                if (!closing) status.Text = e.Message;
            }
            finally
            {
                // After a failure or early exit, leftover inputs are discarded.
                pending.Clear();
                sending = false;
            }
        }
    }
}
