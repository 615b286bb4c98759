/*
 * Label that paints its own text: one vertically centred line unless WordWrap is set, horizontally
 * centred only for MiddleCenter and left-aligned for any other TextAlign. The text uses a muted
 * colour when the control is disabled.
 */
namespace Bravato.Controller;
using System.Drawing;
using System.Windows.Forms;
using Bravato.Ui;
public sealed class VclLabel : Label
{
    public bool WordWrap;
    protected override void OnPaint(PaintEventArgs e)
    {
        var flags = TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform | (WordWrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        if (TextAlign == ContentAlignment.MiddleCenter) flags |= TextFormatFlags.HorizontalCenter;
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : LightStyle.Muted, flags);
    }
}
