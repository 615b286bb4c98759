/*
 * Button with a drop section on its right, ArrowWidth wide, marked by a separator line and a small
 * triangle. A left press in that section, or Down or Alt+Down while the button has focus, shows
 * the attached ContextMenuStrip below the button. A press anywhere else behaves like the base
 * button.
 */
namespace Bravato.Controller;

using System.Drawing;
using System.Windows.Forms;
using Bravato.Ui;
public sealed class VclSplitButton : LightButton
{
    protected override int ArrowWidth => UiDpi.Px(19);
    private bool dropdown;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Down or Alt+Down opens the menu below the button.
        if (ContextMenuStrip != null && (keyData == Keys.Down || keyData == (Keys.Alt | Keys.Down))) { ContextMenuStrip.Show(this, new Point(0, Height)); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The separator sits at the left edge of the arrow section, inset 4 pixels at the top and
        // 5 at the bottom.
        using (var pen = new Pen(LightStyle.Border)) e.Graphics.DrawLine(pen, Width - ArrowWidth, 4, Width - ArrowWidth, Height - 5);
        using (var brush = new SolidBrush(Enabled ? Color.Black : Color.Gray))
            e.Graphics.FillPolygon(brush, new[] { new Point(Width - UiDpi.Px(13), Height / 2 - 1), new Point(Width - UiDpi.Px(7), Height / 2 - 1), new Point(Width - UiDpi.Px(10), Height / 2 + 2) });
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // The flag records whether this press opened the menu.
        dropdown = e.Button == MouseButtons.Left && e.X >= Width - ArrowWidth && ContextMenuStrip != null;
        if (dropdown) ContextMenuStrip.Show(this, new Point(Width - ArrowWidth, Height)); else base.OnMouseDown(e);
    }
    /// <summary>
    /// When the press opened the menu, the release skips the base handler as well, so the base
    /// press handling never sees half of the pair.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) { if (dropdown) dropdown = false; else base.OnMouseUp(e); }
}
