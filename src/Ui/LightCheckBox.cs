/*
 * Owner-painted checkbox that draws a box image, chosen by check state and by the hover, press or
 * disabled state, then its text to the right of the box. AutoSize is turned off so the control
 * keeps the size it is given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bravato.Ui;
public class LightCheckBox : CheckBox
{
    private bool hot;
    private bool pressed;
    public LightCheckBox()
    {
        AutoSize = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only the left button counts as a press; any other button clears the flag.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        var state = CheckState == CheckState.Indeterminate ? "mixed" : Checked ? "checked" : "unchecked";
        // A press shows as pressed only while the pointer is still over the box.
        var surface = !Enabled ? "disabled" : pressed && hot ? "pressed" : hot ? "hot" : "normal";
        // The asset key joins both parts. For example, a checked box held down with the left
        // button under the pointer gives "check-checkedpressed". A missing image leaves only the
        // text.
        var image = LightStyle.Asset("check-" + state + surface);
        // The box is a Px(13) square, centred vertically, and pinned to the top when the control
        // is shorter than the box.
        if (image != null) e.Graphics.DrawImage(image, new Rectangle(0, Math.Max(0, (Height - UiDpi.Px(13)) / 2), UiDpi.Px(13), UiDpi.Px(13)));
        var textArea = new Rectangle(UiDpi.Px(16), 0, Math.Max(1, Width - UiDpi.Px(16)), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, textArea, Enabled ? ForeColor : LightStyle.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | (ShowKeyboardCues ? 0 : TextFormatFlags.HidePrefix));
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, textArea);
    }
}
