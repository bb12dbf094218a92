/*
 * Draws a flat button whose fill comes from two flags: Primary uses the accent colour, otherwise
 * Selected uses the highlight colour plus an accent bar, and with neither set the BackColor from
 * the constructor is used. The text is centred and cut with an ellipsis when too long.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ReDUB {
public sealed class RedubButton : Button {
    static readonly Color Accent = Color.FromArgb(245, 80, 96);
    static readonly Color Highlight = Color.FromArgb(36, 50, 82);
    public bool Primary { get; set; }
    public bool Selected { get; set; }

    public RedubButton() {
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; BackColor = Color.FromArgb(24, 34, 58);
        ForeColor = Color.FromArgb(235, 239, 247); Cursor = Cursors.Hand;
    }
    protected override void OnPaint(PaintEventArgs e) {
        using (var fill = new SolidBrush(Primary ? Accent : Selected ? Highlight : BackColor)) e.Graphics.FillRectangle(fill, ClientRectangle);
        // The 4-pixel bar on the left edge marks a selected button that is not primary.
        if (Selected && !Primary) using (var mark = new SolidBrush(Accent)) e.Graphics.FillRectangle(mark, 0, 0, 4, Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.FromArgb(110, 120, 140),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
}
