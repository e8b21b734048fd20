using System.Drawing;
using System.Windows.Forms;

// The agent's colours and button style, as the status window shows them.
internal static class SupportTheme
{
    internal static readonly Color Canvas = Color.FromArgb(243, 247, 250);
    internal static readonly Color Ink = Color.FromArgb(31, 55, 72);

    internal static Control Header(string text)
    {
        Panel header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.FromArgb(20, 42, 59), Padding = new Padding(16, 0, 16, 0) };
        header.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 13F, FontStyle.Bold) });
        return header;
    }

    // The control's screen DPI; Control.DeviceDpi is missing from Mono's Windows Forms.
    internal static int Dpi(Control control)
    {
        using (Graphics graphics = control.CreateGraphics()) return (int)graphics.DpiX;
    }

    internal static void Apply(Control control) { AgentStatusWindow.StyleButtons(control); }
}
