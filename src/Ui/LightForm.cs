using System;
using System.Windows.Forms;

namespace Bravato.Ui;

/// <summary>
/// Form drawn with the light frame. The frame calls user32 and dwmapi, so it exists on Windows
/// only; elsewhere the form keeps the native chrome.
/// </summary>
public class LightForm : Form
{
    public bool OriginalChrome;
    public ContextMenuStrip CaptionMenu;
    private readonly LightWindowFrame frame;
    public LightForm()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) frame = new LightWindowFrame(this);
    }
    protected override void WndProc(ref Message m)
    {
        if (frame != null && frame.Handle(ref m)) return;
        base.WndProc(ref m);
        frame?.After(ref m);
    }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); frame?.Created(); }
}
