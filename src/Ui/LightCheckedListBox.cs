using System.Windows.Forms;

namespace Bravato.Ui;

/// <summary>
/// Checked list box with no extra behaviour.
/// </summary>
public class LightCheckedListBox : CheckedListBox
{
}
