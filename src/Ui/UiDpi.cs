/*
 * Converts design-time pixel values, laid out at 96 DPI, to the screen's DPI using one factor read
 * when the class is first used.
 */
using System.Drawing;

namespace Bravato.Ui
{
    public static class UiDpi
    {
        private static readonly float scale = ReadScale();
        public static float Factor { get { return scale; } }
        private static float ReadScale()
        {
            using (Graphics g = Graphics.FromHwnd(System.IntPtr.Zero)) return g.DpiX / 96F;
        }
        /// <summary>
        /// Rounds with Math.Round's default to-even rule: 10 at a factor of 1.25 gives 12.5, which
        /// becomes 12.
        /// </summary>
        public static int Px(int value) { return (int)System.Math.Round(value * scale); }
        public static Size Size(int width, int height) { return new Size(Px(width), Px(height)); }
        public static Point Point(int x, int y) { return new Point(Px(x), Px(y)); }
        public static Rectangle Rect(int x, int y, int width, int height) { return new Rectangle(Px(x), Px(y), Px(width), Px(height)); }
        /// <summary>
        /// Scales by the factor divided by 1.25, never by less than 1: at a factor of 1.5, 100
        /// becomes 120, while at 1.25 or below values are unchanged.
        /// </summary>
        public static int NativePx(int value) { return (int)System.Math.Round(value * System.Math.Max(1F, scale / 1.25F)); }
    }
}
