/*
 * Draws a small strip that cannot take focus and, when Beveled is set, paints a raised 3D border
 * over its whole client area.
 */
namespace Bravato.Controller;
using System.Drawing;
using System.Windows.Forms;
public sealed class DfmSplitter : Control
{
    public bool Beveled;
    public DfmSplitter()
    {
        TabStop = false;
        // With Selectable off the control cannot receive focus.
        SetStyle(ControlStyles.Selectable, false);
        Size = new Size(3, 3);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Beveled) ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.RaisedInner);
    }
}
