using System.Windows.Forms;

namespace Bravato.Ui;

/// <summary>
/// Message boxes shown through the system MessageBox.
/// </summary>
public static class LightMessageBox
{
    public static DialogResult Show(IWin32Window owner, string text) { return MessageBox.Show(owner, text); }
    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons) { return MessageBox.Show(owner, text, caption, buttons); }
    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) { return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton); }
}
