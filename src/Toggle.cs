/*
 * Draws a CheckBox as a sliding pill switch with its label to the right, doing all painting
 * itself. Hover, check and enabled state feed OnPaint, which picks the track colour and puts the
 * knob at the left or right end.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Sliding pill toggle: flat, transparent background, accent fill when on.
/// Drop-in for CheckBox (uses Checked, Text, CheckedChanged).
/// </summary>
class Toggle : CheckBox {
    /// <summary>
    /// True while the pointer is over the control; OnPaint then lightens both track colours by 20%.
    /// </summary>
    private bool hot;
    public Toggle() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = 26; Cursor = Cursors.Hand;
    }
    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        // Filling with the parent's colour makes the background look transparent.
        g.Clear(Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int w = 34, h = 18, x = 2, y = (Height - h) / 2;
        using (GraphicsPath rr = new GraphicsPath()) {
            // Two facing half-circle arcs closed into one figure form the 34x18 rounded track.
            rr.AddArc(x, y, h, h, 90, 180);
            rr.AddArc(x + w - h, y, h, h, 270, 180);
            rr.CloseFigure();
            Color track = Setup.Accent, off = Color.FromArgb(88, 82, 94);
            if (hot) { track = ControlPaint.Light(track, .2f); off = ControlPaint.Light(off, .2f); }
            if (!Enabled) track = off = Color.FromArgb(60, 56, 64);
            using (SolidBrush tb = new SolidBrush(Checked ? track : off)) g.FillPath(tb, rr);
        }
        // With x = 2, checked gives kx = 2 + 34 - 12 - 3 = 21 and unchecked gives 5, a 3-pixel
        // margin at either end, and ky = y + 3 centres the 12-pixel knob in the 18-pixel track.
        int d = 12, kx = Checked ? x + w - d - 3 : x + 3, ky = y + 3;
        using (SolidBrush kb = new SolidBrush(Setup.Fg)) g.FillEllipse(kb, kx, ky, d, d);
        // The label starts 8 pixels past the track's right edge, at 44.
        Rectangle rt = new Rectangle(x + w + 8, 0, Width - (x + w) - 8, Height);
        TextRenderer.DrawText(g, Text, Font, rt, Enabled ? ForeColor : Setup.Dim,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // The focus box wraps only the measured text, not the whole label area.
        if (Focused && ShowFocusCues) {
            Size s = TextRenderer.MeasureText(g, Text, Font, rt.Size, TextFormatFlags.NoPrefix);
            ControlPaint.DrawFocusRectangle(g, new Rectangle(rt.X - 2, (Height - s.Height) / 2 - 1, s.Width + 4, s.Height + 2));
        }
    }
}
