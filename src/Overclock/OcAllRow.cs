using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Overclock
{
    /// <summary>
    /// One row standing for all cards of the selected rigs: each parameter shows the common plan,
    /// or "各卡不同" when the cards' plans differ.
    /// </summary>
    public sealed class OcAllRow : UserControl
    {
        private readonly OcCard[] cards;
        private readonly LightButton edit = new LightButton();
        public Action Edit = delegate { };
        public OcAllRow(OcCard[] values)
        {
            cards = values;
            Height = UiDpi.Px(36);
            Font = LightStyle.DefaultFont();
            BackColor = Color.White;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            edit.Text = "设置"; edit.Name = "EditAllGpus"; edit.Size = UiDpi.Size(50, 28);
            edit.AccessibleName = "设置全部显卡超频";
            edit.Click += delegate { Edit.Invoke(); };
            Controls.Add(edit);
            Resize += delegate { edit.Location = new Point(Width - UiDpi.Px(52), UiDpi.Px(4)); };
            DoubleClick += delegate { if (edit.Enabled) Edit.Invoke(); };
        }
        public void SetBusy(bool busy) { edit.Enabled = !busy; }
        static Rectangle[] Columns(int width, int height)
        {
            var cells = new Rectangle[OcProfile.Fields.Length + 2];
            int fixedWidth = UiDpi.Px(70), button = UiDpi.Px(54);
            int first = Math.Max(UiDpi.Px(120), width - fixedWidth * OcProfile.Fields.Length - button), x = 0;
            for (int i = 0; i < cells.Length; i++)
            {
                int w = i == 0 ? first : i == cells.Length - 1 ? button : fixedWidth;
                cells[i] = new Rectangle(x, 0, w, height); x += w;
            }
            return cells;
        }
        public static void DrawHeader(Graphics g, Font font, int width)
        {
            var cells = Columns(width, UiDpi.Px(24));
            for (int i = 0; i < cells.Length - 1; i++)
            {
                var r = cells[i]; r.Inflate(-UiDpi.Px(4), 0);
                OcVisual.Text(g, i == 0 ? "全部显卡" : OcProfile.Fields[i - 1].Label, font, r, OcVisual.Muted, i > 0);
            }
            using (var pen = new Pen(OcVisual.Line)) g.DrawLine(pen, 0, UiDpi.Px(23), width, UiDpi.Px(23));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var cells = Columns(Width, Height);
            var g = e.Graphics;
            var r = cells[0]; r.Inflate(-UiDpi.Px(7), 0);
            OcVisual.Text(g, cards.Select(c => c.WorkerId).Distinct().Count() + " 台矿机 · " + cards.Length + " 张显卡", Font, r, OcVisual.Ink, false);
            for (int i = 0; i < OcProfile.Fields.Length; i++)
            {
                var plans = cards.Select(c => OcVisual.Plan(c, OcProfile.Fields[i].Key)).Distinct().ToArray();
                OcVisual.Text(g, plans.Length == 1 ? (plans[0] == "" ? "—" : plans[0]) : "各卡不同", Font, cells[i + 1], OcVisual.Muted, true);
            }
            using (var line = new Pen(OcVisual.Line)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }
    }
}
