/*
 * A drop-down multi-select box. A read-only text box shows the checked items joined with "、".
 * Clicking the text or the arrow button, or pressing F4 or Alt+Down, toggles a popup that hosts a
 * CheckedListBox. Each change to a check refreshes the text, and the Selected and SelectedText
 * properties read the checked state back as indices or strings.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
public sealed class CheckListEdit : UserControl {
  private readonly TextBox edit = new LightTextBox { BorderStyle = BorderStyle.None, ReadOnly = true, BackColor = Color.White };
  private readonly Button button = new LightButton { Text = "▾", TabStop = false, FlatStyle = FlatStyle.Standard };
  private readonly CheckedListBox list = new LightCheckedListBox { CheckOnClick = true, BorderStyle = BorderStyle.None, Size = new Size(180, 132) };
  private readonly ToolStripDropDown popup = new ToolStripDropDown { Padding = Padding.Empty };
  public CheckListEdit(string[] items) {
    BackColor = Color.White; DoubleBuffered = true; button.FlatAppearance.BorderSize = 0;
    list.Items.AddRange(items);
    popup.Items.Add(new ToolStripControlHost(list) { Margin = Padding.Empty, Padding = Padding.Empty });
    Controls.Add(edit); Controls.Add(button);
    button.Click += (s, e) => OpenList();
    edit.Click += (s, e) => OpenList();
    edit.KeyDown += (s, e) => { if (e.KeyData == Keys.F4 || e.KeyData == (Keys.Alt | Keys.Down)) { OpenList(); e.Handled = e.SuppressKeyPress = true; } };
    // ItemCheck fires before CheckedItems holds the new state, so UpdateText is queued with
    // BeginInvoke to run after the change. It is skipped while no window handle exists.
    list.ItemCheck += (s, e) => { if (IsHandleCreated) BeginInvoke(new Action(UpdateText)); };
    Resize += (s, e) => Arrange(); FontChanged += (s, e) => { edit.Font = Font; list.Font = dropFont ?? Font; Arrange(); }; UpdateText();
  }
  /// <summary>
  /// AutoSize is turned off on the host item so the popup keeps this fixed size instead of resizing
  /// to the list.
  /// </summary>
  public Size DropSize { get => list.Size; set { list.Size = value; popup.Items[0].AutoSize = false; popup.Items[0].Size = value; } }
  // 下拉列表的独立字体；置空时引用使用控件自身字体
  private Font dropFont;
  public Font DropFont {
    get { return list.Font; }
    // The control owns the font assigned here. It disposes the previous one when a different font
    // replaces it, and disposes the current one in Dispose. Null makes the list use the control's
    // own Font.
    set { if (dropFont != null && !ReferenceEquals(dropFont, value)) dropFont.Dispose(); dropFont = value; list.Font = value ?? Font; }
  }
  /// <summary>
  /// A second call while the popup is open closes it, so the button works as a toggle. The popup is
  /// anchored just below the control.
  /// </summary>
  private void OpenList() { if (popup.Visible) { popup.Close(); return; } popup.Show(this, new Point(0, Height)); list.Focus(); }
  private void Arrange() {
    // Example: with Height 24, PreferredHeight 20 and Width 120, the text box sits at y=2 and is
    // 96 wide, and the button starts at x=102 with width 17.
    edit.SetBounds(4, Math.Max(1, (Height - edit.PreferredHeight) / 2), Math.Max(1, Width - 24), edit.PreferredHeight);
    button.SetBounds(Width - 18, 1, 17, Math.Max(1, Height - 2));
  }
  private void UpdateText() { if (IsDisposed) return; edit.Text = string.Join("、", list.CheckedItems.Cast<string>()); }
  public void SetItems(System.Collections.Generic.IEnumerable<string> items) { list.Items.Clear(); list.Items.AddRange(items.Cast<object>().ToArray()); UpdateText(); }
  public string[] SelectedText { get { return list.CheckedItems.Cast<string>().ToArray(); } }
  public int[] Selected {
    get { return list.CheckedIndices.Cast<int>().ToArray(); }
    // Only indices contained in value end up checked, and indices outside the list are ignored.
    // The text is refreshed directly so it is current as soon as the setter returns.
    set { for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, value.Contains(i)); UpdateText(); }
  }
  protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); LightStyle.Frame(e.Graphics, ClientRectangle, ContainsFocus, Enabled); }
  protected override void Dispose(bool disposing) { if (disposing) { popup.Dispose(); if (dropFont != null) dropFont.Dispose(); } base.Dispose(disposing); }
}
}
