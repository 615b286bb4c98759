/*
 * Sealed combo box that adds nothing to the light-styled combo box it extends.
 */
namespace Bravato.Controller;
using Bravato.Ui;
public sealed class VclComboBox : LightComboBox
{
    public VclComboBox()
    {
    }
}
