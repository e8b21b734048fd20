using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

internal static partial class SupportDesktop
{
    // The viewer's picture of the client screen: the latest frame fitted into the control, with the shared drawings on top.
    internal sealed class ScreenSurface : Control
    {
        private readonly List<Dictionary<string, object>> annotations = new List<Dictionary<string, object>>();
        private string status = "";
        internal Bitmap Frame { get; private set; }
        internal Dictionary<string, object> Preview { get; private set; }

        internal ScreenSurface()
        {
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            TabStop = true;
            BackColor = Color.FromArgb(20, 42, 59);
            ForeColor = Color.White;
        }

        internal string Status
        {
            get { return status; }
            set { status = value ?? ""; Invalidate(); }
        }

        internal Rectangle FrameBounds
        {
            get
            {
                if (Frame == null || Frame.Width == 0 || Frame.Height == 0) return Rectangle.Empty;
                double scale = Math.Min((double)ClientSize.Width / Frame.Width, (double)ClientSize.Height / Frame.Height);
                int width = (int)(Frame.Width * scale), height = (int)(Frame.Height * scale);
                return new Rectangle((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
            }
        }

        internal void Replace(Bitmap image)
        {
            Bitmap old = Frame;
            Frame = image;
            if (old != null) old.Dispose();
            Invalidate();
        }

        internal void SetPreview(Dictionary<string, object> shape) { Preview = shape; Invalidate(); }

        internal void SetAnnotations(IEnumerable shapes)
        {
            annotations.Clear();
            foreach (object shape in shapes) annotations.Add((Dictionary<string, object>)shape);
            Invalidate();
        }

        // Arrows and Tab go to the remote PC rather than moving the focus.
        protected override bool IsInputKey(Keys keyData) { return true; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Frame == null)
            {
                TextRenderer.DrawText(e.Graphics, status, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }
            Rectangle bounds = FrameBounds;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            e.Graphics.DrawImage(Frame, bounds);
            List<Dictionary<string, object>> shapes = new List<Dictionary<string, object>>(annotations);
            if (Preview != null) shapes.Add(Preview);
            AnnotationPainter.Paint(e.Graphics, bounds, shapes);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Replace(null);
            base.Dispose(disposing);
        }
    }

    internal static class AnnotationPainter
    {
        private static float Value(Dictionary<string, object> shape, string key)
        {
            object value;
            return shape.TryGetValue(key, out value) && value != null ? Convert.ToSingle(value, CultureInfo.InvariantCulture) : 0f;
        }

        internal static void Paint(Graphics graphics, Rectangle bounds, IEnumerable<Dictionary<string, object>> shapes)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (Dictionary<string, object> shape in shapes)
            {
                PointF start = new PointF(bounds.Left + Value(shape, "x") * (bounds.Width - 1), bounds.Top + Value(shape, "y") * (bounds.Height - 1));
                PointF end = new PointF(bounds.Left + Value(shape, "x2") * (bounds.Width - 1), bounds.Top + Value(shape, "y2") * (bounds.Height - 1));
                RectangleF area = RectangleF.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
                Color colour = Color.FromArgb(239, 68, 68);
                try { if (Field(shape, "color").Length > 0) colour = ColorTranslator.FromHtml(Field(shape, "color")); } catch (Exception) { }
                using (Pen pen = new Pen(colour, 3f))
                {
                    string kind = Field(shape, "kind");
                    if (kind == "highlight")
                    {
                        using (Brush fill = new SolidBrush(Color.FromArgb(70, colour))) graphics.FillRectangle(fill, area);
                        graphics.DrawRectangle(pen, area.X, area.Y, area.Width, area.Height);
                    }
                    else if (kind == "circle") graphics.DrawEllipse(pen, area);
                    else if (kind == "arrow")
                    {
                        using (AdjustableArrowCap cap = new AdjustableArrowCap(4f, 5f)) pen.CustomEndCap = cap;
                        graphics.DrawLine(pen, start, end);
                    }
                }
                if (!Flag(shape, "numbered") || Number(shape, "number") <= 0) continue;
                RectangleF badge = new RectangleF(start.X - 13, start.Y - 13, 26, 26);
                using (Brush fill = new SolidBrush(colour)) graphics.FillEllipse(fill, badge);
                using (Font font = new Font("Segoe UI", 10f, FontStyle.Bold))
                using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    graphics.DrawString(Number(shape, "number").ToString(CultureInfo.InvariantCulture), font, colour.GetBrightness() > 0.6f ? Brushes.Black : Brushes.White, badge, centre);
            }
        }
    }
}
