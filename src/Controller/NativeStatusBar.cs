/*
 * Shows a row of label/value metrics that wraps onto more rows when the control is narrow.
 * UpdateValues formats the numbers into values, which pairs by index with the fixed labels.
 * MetricBounds lays out each pair, and both GetPreferredSize and OnPaint use that layout, so the
 * reported height matches the drawing. LayoutHeightChanged is raised after value, size or font
 * changes so a host can ask for the height again. A non-empty Text replaces the metrics with one
 * ellipsized line.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
	// 窗口状态栏。
	public sealed class NativeStatusBar : Control
	{
		private readonly string[] labels = {
			"矿机数", "在线", "离线", "工作显卡", "停摆显卡", "显卡总功耗", "流量", "网页群控"
		};
		/// <summary>
		/// Starts empty, so painting before the first UpdateValues draws nothing and the preferred
		/// height falls back to one row.
		/// </summary>
		private string[] values = {};
		private readonly ToolTip hints = new ToolTip();
		public NativeStatusBar()
		{
			DoubleBuffered = true;
			BackColor = Color.FromArgb(248, 248, 248);
		}
		public void UpdateValues(
			int machines, int selected, int online,
			int working, int stopped, double power, double rate, string portal = "")
		{
			// Seven entries by default. The first shows the total with the selected count in
			// parentheses, so 10 and 3 give "10(3)", and the third is machines minus online.
			values = new[] {
				machines + "(" + selected + ")", online.ToString(), (machines - online).ToString(),
				working.ToString(), stopped.ToString(), power.ToString("0") + " W", rate.ToString("0.00") + " KB/s"
			};
			// Only a non-empty portal adds the eighth entry, so labels[7] appears only when a
			// portal value is given.
			if (portal != "") {
				Array.Resize(ref values, 8);
				values[7] = portal;
			}
			var rendered = "";
			for (var i = 0; i < values.Length; i++) {
				rendered += (i > 0 ? "  |  " : "") + labels[i] + " " + values[i];
			}
			AccessibleName = rendered;
			hints.SetToolTip(this, rendered);
			// Clearing Text makes OnPaint draw the metric layout again.
			Text = "";
			NotifyHeight();
			Invalidate();
		}
		private int RowHeight { get { return Math.Max(UiDpi.Px(24), Font.Height + UiDpi.Px(6)); } }
		private int Measure(string text)
		{
			return TextRenderer.MeasureText(
				text, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
		}
		private Rectangle[] MetricBounds(int width)
		{
			var bounds = new Rectangle[values.Length];
			// The width is clamped to at least 1 so a zero-width control still yields rectangles.
			var x = 0; var top = 0; var available = Math.Max(1, width);
			for (var i = 0; i < values.Length; i++) {
				// An item is never wider than the row, so a too-long item fills its own row and is
				// clipped when painted.
				var itemWidth = Math.Min(
					available, Measure(labels[i]) + Measure(values[i]) + UiDpi.Px(15));
				// Wraps only when the row already holds an item, so the first item of a row is
				// placed even if it overflows.
				if (x > 0 && x + itemWidth > available) {
					x = 0;
					top += RowHeight;
				}
				bounds[i] = new Rectangle(x, top, itemWidth, RowHeight);
				x += itemWidth;
			}
			return bounds;
		}
		public override Size GetPreferredSize(Size proposedSize)
		{
			var width = proposedSize.Width > 0 ? proposedSize.Width : Width;
			var bounds = MetricBounds(width);
			return new Size(
				width,
				bounds.Length == 0 ? RowHeight : bounds[bounds.Length - 1].Bottom);
		}
		public event EventHandler LayoutHeightChanged;
		private void NotifyHeight()
		{
			var handler = LayoutHeightChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}
		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			NotifyHeight();
			Invalidate();
		}
		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			NotifyHeight();
			Invalidate();
		}
		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			Invalidate();
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
				TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform |
				TextFormatFlags.NoPadding;
			if (Text != "")
			{
				TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
					flags | TextFormatFlags.EndEllipsis);
				return;
			}
			var bounds = MetricBounds(Width);
			for (var i = 0; i < bounds.Length; i++)
			{
				var item = bounds[i];
				var labelWidth = Measure(labels[i]);
				var pad = UiDpi.Px(3);
				var gap = UiDpi.Px(4);
				var labelBounds = new Rectangle(
					item.Left + pad, item.Top, labelWidth, item.Height);
				var valueBounds = new Rectangle(
					labelBounds.Right + gap, item.Top,
					Math.Max(0, item.Width - pad - labelWidth - gap - UiDpi.Px(3)), item.Height);
				var save = e.Graphics.Save();
				// Clipping to the item keeps a long value from drawing into its neighbour, and
				// Restore undoes the clip before the next item.
				e.Graphics.SetClip(item, CombineMode.Intersect);
				TextRenderer.DrawText(e.Graphics, labels[i], Font, labelBounds,
					i == 0 || i == 1 || i == 2 || i == 4 ? Color.Blue : Color.Black, flags);
				TextRenderer.DrawText(e.Graphics, values[i], Font, valueBounds,
					i == 7 && values[i] == "离线" ? SystemColors.GrayText : Color.Black, flags);
				using (var separator = new Pen(Color.LightGray))
					e.Graphics.DrawLine(
						separator, item.Right - 1, item.Top + UiDpi.Px(3),
						item.Right - 1, item.Bottom - UiDpi.Px(3));
				e.Graphics.Restore(save);
			}
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing) hints.Dispose();
			base.Dispose(disposing);
		}
	}
}
