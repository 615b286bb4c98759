using System.Windows.Forms;

namespace Bravato.Ui;

/// <summary>
/// Text box with no extra behaviour.
/// </summary>
public class LightTextBox : TextBox
{
}
