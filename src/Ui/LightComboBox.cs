/*
 * Combo box that owner-draws its list items and, after the native control has painted, draws its
 * own frame and drop button on top. In DropDownList style it also draws the selected text. While
 * the list is open, it asks user32 for the list window and wraps that window in a LightScrollbars
 * instance, which is detached on close or disposal. Hover and drop state choose the button colour
 * and the frame highlight.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace Bravato.Ui;
public class LightComboBox : ComboBox
{
    private bool hot;
    /// <summary>
    /// Wrapper for the open list window. It is set only between drop-down and close, and is
    /// detached before it is replaced or dropped.
    /// </summary>
    private LightScrollbars? popup;

    [DllImport("user32.dll")]
    private static extern bool GetComboBoxInfo(IntPtr window, ref ComboInfo info);

    /// <summary>
    /// Mirrors the native combo box info structure, so the field order and sizes must match it.
    /// Size must hold the structure's byte size before the call, and only List is read afterwards.
    /// </summary>
    private struct ComboInfo
    {
        public int Size;
        public Rectangle Item, Button;
        public int State;
        public IntPtr Combo, Edit, List;
    }
    /// <summary>
    /// Subclasses can widen the button, or switch to a grey button with a drawn chevron.
    /// </summary>
    protected virtual int DropButtonWidth => UiDpi.Px(17);
    protected virtual bool ClassicDropButton => false;
    public LightComboBox() { DrawMode = DrawMode.OwnerDrawFixed; ItemHeight = UiDpi.Px(17); BackColor = LightStyle.Surface; }
    /// <summary>
    /// Items grow with the font: at least Px(17), otherwise the font height plus Px(2).
    /// </summary>
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); ItemHeight = Math.Max(UiDpi.Px(17), Font.Height + UiDpi.Px(2)); }
    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnSelectedIndexChanged(EventArgs e) { base.OnSelectedIndexChanged(e); Invalidate(); }
    protected override void OnDropDown(EventArgs e)
    {
        base.OnDropDown(e);
        // Detaches any wrapper left from an earlier drop-down before a new one is created.
        popup?.Detach();
        var info = new ComboInfo { Size = Marshal.SizeOf(typeof(ComboInfo)) };
        // No wrapper when the native query fails or reports no list window, or user32 is missing.
        try { popup = GetComboBoxInfo(Handle, ref info) && info.List != IntPtr.Zero ? new LightScrollbars(this, info.List) : null; }
        catch (DllNotFoundException) { popup = null; } catch (EntryPointNotFoundException) { popup = null; }
    }
    protected override void OnDropDownClosed(EventArgs e)
    {
        if (popup != null) { popup.Detach(); popup = null; }
        base.OnDropDownClosed(e); Invalidate();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && popup != null) { popup.Detach(); popup = null; }
        base.Dispose(disposing);
    }
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var selected = (e.State & DrawItemState.Selected) != 0;
        using (var brush = new SolidBrush(selected ? LightStyle.Selection : BackColor)) e.Graphics.FillRectangle(brush, e.Bounds);
        // Index -1 is drawn when there is no valid item, so the current Text is shown instead.
        var text = e.Index >= 0 && e.Index < Items.Count ? GetItemText(Items[e.Index]) : Text;
        TextRenderer.DrawText(e.Graphics, text, Font, e.Bounds, Enabled ? ForeColor : LightStyle.Muted,
            TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
    private void DrawFrame(Graphics g)
    {
        // Below these sizes there is no room for the button and frame, so the native look is left
        // as it is.
        if (Width < 20 || Height < 3) return;
        if (DropDownStyle == ComboBoxStyle.DropDownList)
        {
            using (var brush = new SolidBrush(BackColor)) g.FillRectangle(brush, ClientRectangle);
            // The text rectangle stops 7 pixels short of the button. For example, a 120-wide
            // control with a 17-pixel button gives a 96-wide text area from x 4 to 100, and the
            // button starts at x 102.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(4, 1, Width - DropButtonWidth - 7, Height - 2), Enabled ? ForeColor : LightStyle.Muted,
                TextFormatFlags.NoPrefix |
                TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis |
                TextFormatFlags.PreserveGraphicsClipping |
                TextFormatFlags.PreserveGraphicsTranslateTransform |
                TextFormatFlags.NoPadding);
        }
        var buttonRect = new Rectangle(Width - DropButtonWidth - 1, 1, DropButtonWidth, Height - 2);
        // The classic button is always light grey. Otherwise the button takes the hot colour while
        // an enabled control is hovered or dropped down.
        using (var brush = new SolidBrush(ClassicDropButton ? Color.FromArgb(222, 222, 222) : Enabled && (hot || DroppedDown) ? LightStyle.Hot : BackColor)) g.FillRectangle(brush, buttonRect);
        if (ClassicDropButton)
        {
            using var pen = new Pen(Color.Gray);
            int cx = buttonRect.Left + buttonRect.Width / 2, cy = buttonRect.Top + buttonRect.Height / 2;
            g.DrawLines(pen, new[] { new Point(cx - 4, cy - 2), new Point(cx, cy + 2), new Point(cx + 4, cy - 2) });
        }
        else
        {
            LightStyle.Arrow(g, buttonRect, Enabled ? ForeColor : LightStyle.Muted);
        }
        LightStyle.Frame(g, ClientRectangle, Focused || ContainsFocus || hot, Enabled);
    }
    protected override void WndProc(ref Message message)
    {
        // The base handler runs first, so the frame is drawn over the native paint. If the handle
        // no longer exists after that, nothing is drawn.
        base.WndProc(ref message);
        if (!IsHandleCreated) return;
        const int WM_PAINT = 0x000F, WM_PRINT = 0x0317, WM_PRINTCLIENT = 0x0318;
        if (message.Msg == WM_PAINT)
        {
            using (var g = Graphics.FromHwnd(Handle)) DrawFrame(g);
        }
        else if (message.Msg == WM_PRINT || message.Msg == WM_PRINTCLIENT)
        {
            // For print messages, WParam carries the target device context; a zero value gives
            // nothing to draw on.
            if (message.WParam != IntPtr.Zero)
                using (var g = Graphics.FromHdc(message.WParam)) DrawFrame(g);
        }
    }
}
