/*
 * Sealed checkbox that adds nothing to the light-styled checkbox it extends.
 */
namespace Bravato.Controller;
using Bravato.Ui;
public sealed class VclCheckBox : LightCheckBox
{
    public VclCheckBox()
    {
    }
}
