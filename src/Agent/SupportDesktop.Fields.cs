using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

internal static partial class SupportDesktop
{
    sealed partial class ViewerWindow : Form
    {
        private readonly string path;
        private readonly SessionClient api;
        private string ticket;
        private bool active, modern, control, drawingV2, binding, closing, ended, sending, previewSending, annotationPosting;
        private bool fileBusy, fileReady, sourceIsFolder, cancelUpload;
        private int monitorCount, settingsPending, lastMessage;
        private long frameRevision, awaitingAnnotation, lastPreviewSent;
        private Point? drawStart, latestMove;
        private Form filesWindow;

        private string RemotePath(string name) { return Relative(remoteFolder.Text, name); }
    }

    sealed partial class LegacyViewerWindow : Form
    {
        private readonly ScreenSurface screen = new ScreenSurface { Dock = DockStyle.Fill };
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 48 };
        private readonly CheckBox input = new CheckBox { Text = "Send mouse / keyboard", AutoSize = true, Enabled = false };
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly Queue<object> pendingInput = new Queue<object>();
        private readonly SessionClient api;
        private readonly string path;
        private string ticket;
        private bool sending, closing, ended;
    }

    sealed partial class HostWindow : Form
    {
        private async void SendMessage()
        {
            string text = message.Text.Trim();
            if (text.Length == 0) return;
            try { await api.Send(path + "/chat", new { text }, life.Token); message.Clear(); }
            catch (Exception error) { if (!closing) status.Text = "Message not sent. " + error.Message; }
        }

        private ClientChatWindow ChatDialog()
        {
            if (clientChat == null || clientChat.IsDisposed) clientChat = new ClientChatWindow(who, text => api.Send(path + "/chat", new { text }, life.Token));
            return clientChat;
        }
    }
}
