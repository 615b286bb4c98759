/*
 * Draws one GPU as a fixed-height table row: an identity area with index, short PCI address, model
 * name and memory/power range, then reading cells placed by OcVisual.Columns for the current size.
 * Its own painting is all drawn text and a separator line, plus one settings button; that button
 * and a double-click both invoke the public Edit action the owner assigns. SetBusy gates both
 * paths, since the double-click handler checks the button's Enabled state. Tooltip and
 * accessibility text are built once in the constructor from the card data.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Overclock
{
    public sealed class OcGpuRow : UserControl
    {
        private readonly OcCard card;
        private readonly LightButton edit = new LightButton();
        private readonly ToolTip tip = new ToolTip();
        private readonly Font modelFont;
        /// <summary>
        /// Starts as an empty delegate, so a click before the owner assigns a handler does nothing
        /// instead of throwing.
        /// </summary>
        public Action Edit = delegate { };
        public OcGpuRow(OcCard value, bool alternate)
        {
            card = value;
            Height = UiDpi.Px(36);
            Font = LightStyle.DefaultFont();
            // The alternate flag stripes rows; the button copies this BackColor below so it blends
            // with the stripe.
            BackColor = alternate ? Color.FromArgb(250, 250, 250) : Color.White;
            // OnPaint redraws the whole row, so double buffering avoids flicker on resize and
            // repaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            modelFont = new Font("微软雅黑", UiDpi.Px(12), FontStyle.Regular, GraphicsUnit.Pixel);
            AccessibleName = "GPU " + card.Index + " " + card.Name;
            AccessibleDescription = card.Pci + "；核心 " + OcVisual.Number(OcData.Get(card.Info, "core_current")) + " MHz；显存 "
                + OcVisual.Number(OcData.Get(card.Info, "memory_current")) + " MHz；功耗上限 "
                + OcVisual.Current(card, "power_w") + " W";
            edit.Text = "设置"; edit.Name = "EditSingleGpu"; edit.FlatStyle = FlatStyle.Flat;
            edit.FlatAppearance.BorderSize = 0; edit.FlatAppearance.MouseOverBackColor = Color.FromArgb(210, 230, 242);
            edit.UseVisualStyleBackColor = false; edit.BackColor = BackColor;
            edit.Size = UiDpi.Size(50, 28);
            edit.AccessibleName = "设置 GPU " + card.Index + " 超频";
            edit.Click += delegate { Edit.Invoke(); };
            Controls.Add(edit);
            tip.SetToolTip(edit, "设置 GPU " + card.Index + " · " + card.Name);
            // The ambiguity note is added only when the stored value equals a boxed true; a
            // missing or false flag adds nothing, and an empty vbios text adds no firmware line.
            tip.SetToolTip(this, card.WorkerName + "\n" + AccessibleDescription + "\n频率使用 MHz，不按显存传输倍率放大。\n参数灰字为超频方案，黑字为实际读数。"
                + (Equals(OcData.Get(card.Info, "memory_offset_ambiguous"), true) ? "\n此锁频模式未提供独立显存偏移读数。" : "")
                + (OcData.Text(card.Info, "vbios") == "" ? "" : "\n显卡固件 " + OcData.Text(card.Info, "vbios")));
            // Keeps the 50-unit button 2 units from the right edge as the row is resized.
            Resize += delegate { edit.Location = new Point(Width - UiDpi.Px(52), UiDpi.Px(4)); };
            DoubleClick += delegate { if (edit.Enabled) Edit.Invoke(); };
        }
        public void SetBusy(bool busy)
        {
            edit.Enabled = !busy;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); var columns = OcVisual.Columns(Width, Height);
            var g = e.Graphics;
            OcVisual.Text(g, "GPU " + card.Index, Font, UiDpi.Rect(7, 1, 58, 16), OcVisual.Ink, false);
            // Drops the leading domain, e.g. "0000:0a:00.0" becomes "0a:00.0"; other forms are
            // shown unchanged.
            var pci = card.Pci.StartsWith("0000:") ? card.Pci.Substring(5) : card.Pci;
            OcVisual.Text(g, pci, Font, UiDpi.Rect(7, 18, 58, 16), OcVisual.Muted, false);
            OcVisual.Text(g, OcVisual.Name(card), modelFont, new Rectangle(UiDpi.Px(70), UiDpi.Px(1), columns[0].Width - UiDpi.Px(76), UiDpi.Px(16)), Color.FromArgb(76, 126, 32), false);
            var memory = OcVisual.Number(OcData.Get(card.Info, "memory_mb"));
            var min = OcVisual.Number(OcData.Get(card.Info, "power_min_w"));
            var max = OcVisual.Number(OcData.Get(card.Info, "power_max_w"));
            // With memory "8192", min "100", max "250" this gives "8192 MB · 100–250 W"; a "—" for
            // memory drops the MB part, and a "—" for either power bound drops the whole range.
            var deviceLimit = (memory == "—" ? "" : memory + " MB") + (min == "—" || max == "—" ? "" : " · " + min + "–" + max + " W");
            OcVisual.Text(g, deviceLimit, Font, new Rectangle(UiDpi.Px(70), UiDpi.Px(18), columns[0].Width - UiDpi.Px(76), UiDpi.Px(16)), OcVisual.Muted, false);
            // Each row i holds a main reading (drawn at top 1) and a secondary one (at top 18),
            // placed in columns[i + 1] because columns[0] is the identity area.
            var values = OcVisual.Readings(card);
            for (int i = 0; i < values.GetLength(0); i++)
            {
                double temperature;
                // Only the first reading turns red, when temperature parses to 75 or more; "—"
                // fails to parse and stays Ink.
                var color = i == 0 && double.TryParse(OcVisual.Number(OcData.Get(card.Info, "temperature")), out temperature) && temperature >= 75 ? Color.FromArgb(188, 57, 45) : OcVisual.Ink;
                Cell(g, columns[i + 1], values[i, 0], color, 1);
                // The first reading's secondary line is skipped when it is "—"; other secondary
                // lines are always drawn.
                if (i != 0 || values[i, 1] != "—") Cell(g, columns[i + 1], values[i, 1], OcVisual.Muted, 18);
            }
            using (var line = new Pen(OcVisual.Line)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }
        private void Cell(Graphics g, Rectangle column, string text, Color color, int top)
        {
            OcVisual.Text(g, text, Font, new Rectangle(column.X + UiDpi.Px(2), UiDpi.Px(top), column.Width - UiDpi.Px(4), UiDpi.Px(16)), color, true);
        }
        /// <summary>
        /// The tooltip and the constructor-made font are released here; the button is a child
        /// control and goes with the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { tip.Dispose(); modelFont.Dispose(); } base.Dispose(disposing); }
    }

}
