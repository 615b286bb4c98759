using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Bravato.Ui;

/// <summary>
/// Colours, frames and skin faces shared by the light controls. There is no art, so a skin
/// without an image is painted as a plain flat face.
/// </summary>
public static class LightStyle
{
    public static readonly Color Surface = Color.FromArgb(248, 248, 248);
    public static readonly Color Border = Color.FromArgb(200, 200, 200);
    public static readonly Color Ink = Color.FromArgb(32, 32, 32);
    public static readonly Color Muted = Color.FromArgb(150, 150, 150);
    public static readonly Color Hot = Color.FromArgb(229, 241, 251);
    public static readonly Color Selection = Color.FromArgb(204, 232, 255);
    public static readonly Color GrayText = Color.FromArgb(128, 128, 128);
    private static readonly Color Focus = Color.FromArgb(0, 120, 215);
    private static readonly Dictionary<string, Image> assets = new Dictionary<string, Image>();
    public static void Frame(Graphics g, Rectangle r, bool focused, bool enabled = true)
    {
        if (r.Width < 1 || r.Height < 1) return;
        using var pen = new Pen(!enabled ? Border : focused ? Focus : Muted);
        g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
    }
    /// <summary>
    /// Loads assets/NAME.png next to the program once; null when there is no such file.
    /// </summary>
    public static Image Asset(string name)
    {
        lock (assets)
        {
            if (!assets.TryGetValue(name, out var image))
            {
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", name + ".png");
                assets[name] = image = File.Exists(file) ? Image.FromFile(file) : null;
            }
            return image;
        }
    }
    /// <summary>
    /// Paints the named asset stretched over r; without one, a flat face whose fill follows the
    /// state at the end of the name (hot, pressed, disabled).
    /// </summary>
    public static void Skin(Graphics g, string name, Rectangle r)
    {
        var image = Asset(name);
        if (image != null) { g.DrawImage(image, r); return; }
        var fill = name.EndsWith("pressed") ? Selection : name.EndsWith("hot") ? Hot : Surface;
        using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, r);
        Frame(g, r, name.EndsWith("defaulted"), !name.EndsWith("disabled"));
    }
    /// <summary>
    /// Small down-pointing triangle centred in r.
    /// </summary>
    public static void Arrow(Graphics g, Rectangle r, Color color)
    {
        int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2, w = UiDpi.Px(4), h = UiDpi.Px(2);
        using var brush = new SolidBrush(color);
        g.FillPolygon(brush, new[] { new Point(cx - w, cy - h), new Point(cx + w, cy - h), new Point(cx, cy + h) });
    }
    public static Font DefaultFont() { return new Font("微软雅黑", UiDpi.Px(12), FontStyle.Regular, GraphicsUnit.Pixel); }
}
