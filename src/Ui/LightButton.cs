/*
 * Owner-painted button that tracks hover, mouse press, Space key press and an externally set
 * Selected flag, and repaints on each change. OnPaint clears to the parent's colour and draws a
 * skin picked by state, except for flat buttons that are idle. It then draws an optional image
 * scaled by UiDpi, the text aligned from TextAlign, and a focus rectangle. ArrowWidth is zero
 * here; it lets subclasses reserve space on the right, which the image and text layout keep clear
 * of.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bravato.Ui;

public class LightButton : Button
{
    private bool hot;
    private bool pressed;
    /// <summary>
    /// Set only by Space, and cleared on any key up or loss of focus.
    /// </summary>
    private bool keyboardDown;
    private bool selected;
    /// <summary>
    /// When true, the button draws no skin while idle, just like a flat borderless button.
    /// </summary>
    public bool Toolbar;
    public bool Selected { get => selected; set { selected = value; Invalidate(); } }
    protected virtual int ArrowWidth => 0;
    public LightButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        UseVisualStyleBackColor = false;
        BackColor = LightStyle.Surface;
    }
    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    /// <summary>
    /// Clears the pressed look if mouse capture ends without a mouse up.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { if (!Capture) { pressed = false; Invalidate(); } base.OnMouseCaptureChanged(e); }
    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) { keyboardDown = true; Invalidate(); } base.OnKeyDown(e); }
    protected override void OnKeyUp(KeyEventArgs e) { keyboardDown = false; Invalidate(); base.OnKeyUp(e); }
    protected override void OnLostFocus(EventArgs e) { keyboardDown = false; Invalidate(); base.OnLostFocus(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // A mouse press counts as down only while the pointer is still over the button, so
        // dragging off shows the raised look again.
        var down = keyboardDown || pressed && hot;
        // The state is checked in order: disabled, pressed, hot (hover or Selected), defaulted,
        // normal. A disabled button that is also Selected therefore paints as disabled.
        var state = !Enabled ? "disabled" : down ? "pressed" : hot || Selected ? "hot" : IsDefault ? "defaulted" : "normal";
        // Clearing to the parent's colour lets the corners outside the skin blend in with the
        // parent.
        e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor);
        var flat = Toolbar || (FlatStyle == FlatStyle.Flat && FlatAppearance.BorderSize == 0);
        if (!flat || hot || down || Selected)
            LightStyle.Skin(e.Graphics, "button-" + state, ClientRectangle);
        // With zero padding and no arrow, an 80 by 23 button gives a text rectangle from (4, 2) to
        // (76, 21). The Max calls keep the right and bottom edges at least 5 and 3 for very small
        // buttons.
        var textArea = Rectangle.FromLTRB(4 + Padding.Left, 2 + Padding.Top, Math.Max(5, Width - 4 - Padding.Right - ArrowWidth), Math.Max(3, Height - 2 - Padding.Bottom));
        if (Image != null)
        {
            var w = UiDpi.Px(Image.Width); var h = UiDpi.Px(Image.Height);
            // An image with no text is centred in the width left of the arrow section. With text,
            // the image sits Px(4) from the left and the text starts Px(3) after it.
            var x = string.IsNullOrEmpty(Text) ? (Width - w - ArrowWidth) / 2 : UiDpi.Px(4); var y = (Height - h) / 2;
            e.Graphics.DrawImage(Image, x, y, w, h);
            if (!string.IsNullOrEmpty(Text)) { textArea.X = x + w + UiDpi.Px(3); textArea.Width = Math.Max(1, Width - 3 - ArrowWidth - textArea.X); }
        }
        var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
        if (TextAlign == ContentAlignment.MiddleLeft || TextAlign == ContentAlignment.TopLeft || TextAlign == ContentAlignment.BottomLeft) flags |= TextFormatFlags.Left;
        else if (TextAlign == ContentAlignment.MiddleRight || TextAlign == ContentAlignment.TopRight || TextAlign == ContentAlignment.BottomRight) flags |= TextFormatFlags.Right;
        else flags |= TextFormatFlags.HorizontalCenter;
        if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix;
        else if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
        // A lone drop glyph with no image is drawn as a shape through LightStyle.Arrow instead of
        // as a font character.
        if (Text == "▾" && Image == null)
            LightStyle.Arrow(e.Graphics, ClientRectangle, Enabled ? ForeColor : LightStyle.Muted);
        else
            TextRenderer.DrawText(e.Graphics, Text, Font, textArea, Enabled ? ForeColor : LightStyle.Muted, flags);
        if (Focused && ShowFocusCues) { var r = ClientRectangle; r.Inflate(-4, -4); ControlPaint.DrawFocusRectangle(e.Graphics, r); }
    }
}
