/*
 * Paints a button as a rounded rectangle. The fill colour depends on whether the button is enabled
 * and whether the cursor is over it, the border gets thicker when focused, and the text is centred
 * and cut off with an ellipsis. A helper gives a form the executable's own icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class MilenexButton : Button
{
    protected override void OnPaint(PaintEventArgs e)
    {
        // Hover is read from the cursor position while painting, not tracked through mouse events.
        bool hover = Enabled && ClientRectangle.Contains(PointToClient(Control.MousePosition));
        Color bg = Enabled ? (hover ? Color.FromArgb(30, 86, 108) : BackColor) : Color.FromArgb(27, 40, 51);
        e.Graphics.Clear(Parent == null ? Color.FromArgb(16, 24, 34) : Parent.BackColor); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The path runs from (1,1) to (Width-2, Height-2), so a 100x30 button spans (1,1)-(98,28).
        // This keeps the 2-pixel focus border inside the control.
        using (GraphicsPath path = new GraphicsPath()) { float r = 1, t = 1, w = Width - 3, h = Height - 3, d = 12; path.AddArc(r, t, d, d, 180, 90); path.AddArc(r + w - d, t, d, d, 270, 90); path.AddArc(r + w - d, t + h - d, d, d, 0, 90); path.AddArc(r, t + h - d, d, d, 90, 90); path.CloseFigure(); using (SolidBrush fill = new SolidBrush(bg)) e.Graphics.FillPath(fill, path); using (Pen border = new Pen(Focused ? Color.FromArgb(93, 222, 234) : Color.FromArgb(53, 100, 123), Focused ? 2 : 1)) e.Graphics.DrawPath(border, path); }
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? Color.FromArgb(237, 246, 251) : Color.FromArgb(151, 173, 187), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
internal static class MilenexVisual
{
    /// <summary>
    /// Any failure to extract the icon falls back to the default application icon.
    /// </summary>
    internal static void Apply(Form form) { try { form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { form.Icon = SystemIcons.Application; } }
}
