using System;
using System.Windows.Forms;

namespace Bravato.Ui;

/// <summary>
/// Attached to a combo box's drop-down list window while it is open; Detach lets it go.
/// </summary>
public sealed class LightScrollbars : NativeWindow
{
    public LightScrollbars(Control owner, IntPtr listHandle) { AssignHandle(listHandle); }
    public void Detach() { ReleaseHandle(); }
}
