/*
 * Hosts a borderless text box plus either a drop-down arrow button or an eye picture box inside
 * one framed, white user control. In normal mode, clicking the arrow, or clicking the text while
 * it is read-only, raises this control's own Click. In wallet mode the arrow is hidden and the
 * eye, Space on the eye, or a left press near the right edge toggles password masking instead.
 * Text, TextChanged and Leave are passed through from the inner text box. The Resize handler lays
 * out all three children, and OnPaint draws the frame and, in wallet mode, the eye image.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller;

public sealed class PickerEdit : UserControl
{
    private readonly TextBox edit = new LightTextBox { BorderStyle = BorderStyle.None, BackColor = Color.White };
    private readonly Button arrow = new LightButton { Text = "▾", FlatStyle = FlatStyle.Flat, TabStop = false };
    private readonly PictureBox eye = new()
    {
        SizeMode = PictureBoxSizeMode.Zoom,
        Padding = new Padding(UiDpi.Px(2)),
        BackColor = Color.White,
        AccessibleName = "显示/隐藏",
        AccessibleRole = AccessibleRole.PushButton,
        Cursor = Cursors.Hand,
        TabStop = true,
        Visible = false,
        Image = LightStyle.Asset("frmServerSet.ImageList1.20"),
    };
    /// <summary>
    /// Arrow images for the resting and hovered states; hotImage falls back to normalImage, and
    /// both stay null until SetImages gets a non-null image.
    /// </summary>
    private Image? normalImage;
    private Image? hotImage;
    private bool wallet;
    /// <summary>
    /// A null normal image leaves everything unchanged. Otherwise the arrow's glyph text is
    /// replaced by the image, the eye shows it too, and a null hot image reuses the normal one.
    /// </summary>
    public void SetImages(Image? normal, Image? hot)
    {
        if (normal == null) return;
        normalImage = normal;
        eye.Image = normal;
        hotImage = hot ?? normal;
        arrow.Text = ""; arrow.Image = normal;
    }
    /// <summary>
    /// Setting false puts the drop glyph text back on the arrow, even if SetImages had cleared it.
    /// </summary>
    public bool IsWallet { get => wallet; set { wallet = value; arrow.Visible = !value; eye.Visible = value; arrow.Text = value ? "" : "▾"; Invalidate(); } }
    /// <summary>
    /// White is applied again after changing ReadOnly, so the read-only field keeps the same
    /// background as the rest of the control.
    /// </summary>
    public bool ReadOnly { get => edit.ReadOnly; set { edit.ReadOnly = value; edit.BackColor = Color.White; } }
    public bool Mask { get => edit.UseSystemPasswordChar; set => edit.UseSystemPasswordChar = value; }
    public override string Text { get => edit.Text; set => edit.Text = value; }
    public PickerEdit()
    {
        BorderStyle = BorderStyle.None; BackColor = Color.White;
        DoubleBuffered = true; arrow.FlatAppearance.BorderSize = 0; arrow.Width = UiDpi.Px(17); arrow.ForeColor = Color.FromArgb(0, 100, 160); arrow.BackColor = Color.White;
        Controls.Add(edit); Controls.Add(arrow); Controls.Add(eye);
        // The eye toggles masking on a click, or on Space while it has focus; Handled keeps Space
        // from going further.
        eye.Click += (s, e) => Mask = !Mask;
        eye.KeyDown += (s, e) => { if (e.KeyCode == Keys.Space) { Mask = !Mask; e.Handled = true; } };
        arrow.MouseEnter += (s, e) => { if (hotImage != null) arrow.Image = hotImage; };
        arrow.MouseLeave += (s, e) => { if (normalImage != null) arrow.Image = normalImage; };
        edit.GotFocus += (s, e) => Invalidate(); edit.LostFocus += (s, e) => Invalidate();
        // The arrow is hidden in wallet mode, so normally its click is reported as this control's
        // Click.
        arrow.Click += (s, e) => { if (wallet) Mask = !Mask; else OnClick(EventArgs.Empty); };
        // A read-only field behaves like a button, so a click on its text opens whatever the owner
        // hooks to Click.
        edit.Click += (s, e) => { if (ReadOnly) OnClick(EventArgs.Empty); };
        edit.TextChanged += (s, e) => OnTextChanged(e); edit.Leave += (s, e) => OnLeave(e);
        // The text box is vertically centred with a minimum top of 1. For example, a 21-high
        // client with a preferred height of 15 gives top (21-15)/2 = 3 and height min(15, 19) =
        // 15. The arrow and eye share the right edge, and the eye is brought to the front so it
        // stays on top of the arrow.
        Resize += (s, e) => { edit.SetBounds(UiDpi.Px(4), Math.Max(1, (ClientSize.Height - edit.PreferredHeight) / 2), Math.Max(0, ClientSize.Width - UiDpi.Px(24)), Math.Min(edit.PreferredHeight, ClientSize.Height - 2)); arrow.SetBounds(ClientSize.Width - UiDpi.Px(18), 1, UiDpi.Px(17), ClientSize.Height - 2); eye.SetBounds(ClientSize.Width - UiDpi.Px(19), 1, UiDpi.Px(18), ClientSize.Height - 2); eye.BringToFront(); };
        FontChanged += (s, e) => { edit.Font = Font; arrow.Font = Font; };
    }
    /// <summary>
    /// A left press inside the rightmost Px(22) pixels toggles masking, then focus returns to the
    /// text so typing can continue. The base handler still runs afterwards.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { if (wallet && Enabled && e.Button == MouseButtons.Left && e.X >= Width - UiDpi.Px(22)) { Mask = !Mask; edit.Focus(); Invalidate(); } base.OnMouseDown(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); LightStyle.Frame(e.Graphics, ClientRectangle, ContainsFocus, Enabled);
        // The eye image is painted directly at the eye box's left edge, using the SetImages image
        // or the default asset.
        if (wallet) { var img = normalImage ?? LightStyle.Asset("frmServerSet.ImageList1.20"); if (img != null) e.Graphics.DrawImageUnscaled(img, Width - UiDpi.Px(19), Math.Max(1, (Height - img.Height) / 2)); }
    }
}
