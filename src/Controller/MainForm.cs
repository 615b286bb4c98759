using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
/// <summary>
/// The rigs' grid: the check boxes of column 0 are the targets of every command; a column filter
/// hides rows, a search only highlights them.
/// </summary>
public sealed class FleetGrid : DataGridView {
  public static readonly string[] Headers = { "", "矿机名", "分组", "备注", "IP", "状态", "显卡数", "算力", "功耗", "执行结果", "线路" };
  public readonly Dictionary<int, string> Filters = new Dictionary<int, string>();
  public string Search = "";
  public FleetGrid() {
    AllowUserToAddRows = AllowUserToDeleteRows = AllowUserToResizeRows = false; RowHeadersVisible = false;
    SelectionMode = DataGridViewSelectionMode.FullRowSelect; BackgroundColor = Color.White; BorderStyle = BorderStyle.None;
    Columns.Add(new DataGridViewCheckBoxColumn { Width = 28, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
    foreach (var header in Headers.Skip(1)) Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Automatic });
    // Counts, speed and power sort as numbers, so 10 comes after 2.
    SortCompare += (s, e) => {
      double a, b;
      if (e.Column.Index < 6 || e.Column.Index > 8 || !double.TryParse(Convert.ToString(e.CellValue1), out a) || !double.TryParse(Convert.ToString(e.CellValue2), out b)) return;
      e.SortResult = a.CompareTo(b); e.Handled = true;
    };
    CellClick += (s, e) => { if (e.ColumnIndex == 0 && e.RowIndex >= 0) Rows[e.RowIndex].Cells[0].Value = !Checked(Rows[e.RowIndex]); };
  }
  static bool Checked(DataGridViewRow row) { return row.Cells[0].Value is bool && (bool)row.Cells[0].Value; }
  /// <summary>The ids of the checked rows that are shown; a filtered-out row is never a target.</summary>
  public string[] Targets() { return Rows.Cast<DataGridViewRow>().Where(r => r.Visible && Checked(r)).Select(r => (string)r.Tag).ToArray(); }
  public void SelectVisible(bool value) { foreach (DataGridViewRow row in Rows) if (row.Visible) row.Cells[0].Value = value; }
  public void Invert() { foreach (DataGridViewRow row in Rows) if (row.Visible) row.Cells[0].Value = !Checked(row); }
  static bool Matches(DataGridViewRow row, string text) { return row.Cells.Cast<DataGridViewCell>().Skip(1).Any(c => Convert.ToString(c.Value).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0); }
  /// <summary>Selects the next shown row from start on, wrapping around, that holds the text.</summary>
  public bool FindNext(string text, int start) {
    if (text == "" || Rows.Count == 0) return false;
    for (var i = 0; i < Rows.Count; i++) {
      var row = Rows[(Math.Max(0, start) + i) % Rows.Count];
      if (!row.Visible || !Matches(row, text)) continue;
      ClearSelection(); row.Selected = true; CurrentCell = row.Cells[1];
      return true;
    }
    return false;
  }
  /// <summary>Brings the rows in line with the fleet, keeping each rig's check box and the sort order.</summary>
  public void Show(IEnumerable<Worker> workers, DateTime now) {
    var rows = Rows.Cast<DataGridViewRow>().ToDictionary(r => (string)r.Tag);
    var ids = new HashSet<string>();
    foreach (var w in workers) {
      ids.Add(w.Id);
      DataGridViewRow row;
      if (!rows.TryGetValue(w.Id, out row)) { row = Rows[Rows.Add()]; row.Tag = w.Id; row.Cells[0].Value = false; }
      var online = w.Online(now, 60);
      var values = new object[] { w.Name, w.Group, w.Note, OsAddress(w), !online ? "离线" : J.I(w.Data, "running") == 1 ? "挖矿中" : "已停止", J.I(w.Data, "gpu_count"), online ? J.S(w.Data, "speed") : "", online ? J.S(w.Data, "power") : "", w.Delivery, w.Route == "" ? "局域网" : w.Route == "relay" ? "中继" : "云端" };
      for (var i = 0; i < values.Length; i++) if (!Equals(row.Cells[i + 1].Value, values[i])) row.Cells[i + 1].Value = values[i];
      row.DefaultCellStyle.ForeColor = online ? LightStyle.Ink : LightStyle.Muted;
    }
    foreach (var gone in rows.Where(r => !ids.Contains(r.Key))) Rows.Remove(gone.Value);
    foreach (DataGridViewRow row in Rows) {
      var visible = Filters.All(f => f.Value == "" || Convert.ToString(row.Cells[f.Key].Value).IndexOf(f.Value, StringComparison.OrdinalIgnoreCase) >= 0);
      if (!visible && CurrentCell != null && CurrentCell.RowIndex == row.Index) CurrentCell = null;
      row.Visible = visible;
      row.DefaultCellStyle.BackColor = Search != "" && Matches(row, Search) ? Color.FromArgb(255, 240, 160) : Color.Empty;
    }
    if (SortedColumn != null) Sort(SortedColumn, SortOrder == SortOrder.Descending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending);
  }
  static string OsAddress(Worker w) { return w.Route == "relay" ? J.S(w.Data, "ip") : w.Address; }
}

public sealed partial class MainForm : LightForm {
  private readonly Settings settings;
  private readonly Fleet fleet;
  private readonly LogBook logs;
  private readonly Network network;
  private readonly MenuStrip menu = new MenuStrip();
  private readonly ListView logList = new ListView { Dock = DockStyle.Bottom, Height = 170, View = View.Details, FullRowSelect = true, HideSelection = false };
  private readonly NativeStatusBar status = new NativeStatusBar { Dock = DockStyle.Bottom };
  private readonly TextBox search = new LightTextBox { Width = 200 };
  private readonly Timer timer = new Timer { Interval = 1000 };
  private List<Dictionary<string, object>> shownLogs = new List<Dictionary<string, object>>();
  private int logCount = -1;
  private readonly Font unread;
  public readonly FleetGrid Grid = new FleetGrid { Dock = DockStyle.Fill };
  public MainForm(Settings settings, Fleet fleet, LogBook logs, Network network, AccessControl access = null) {
    this.settings = settings; this.fleet = fleet; this.logs = logs; this.network = network; this.access = access ?? new AccessControl(settings);
    Text = "群控 " + Application.ProductVersion; Font = LightStyle.DefaultFont(); ClientSize = new Size(1000, 620); StartPosition = FormStartPosition.CenterScreen;
    unread = new Font(logList.Font, FontStyle.Bold);
    logList.Columns.Add("时间", 140); logList.Columns.Add("矿机", 120); logList.Columns.Add("内容", 680);
    logList.DoubleClick += (s, e) => { if (logList.SelectedIndices.Count > 0) LightMessageBox.Show(this, LogPresentation.Details(shownLogs[logList.SelectedIndices[0]]), "日志详情", MessageBoxButtons.OK); };
    var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(4, 3, 4, 0) };
    var find = new LightButton { Text = "查找下一个", Width = 90, Height = 23 };
    footer.Controls.Add(new Label { Text = "搜索", AutoSize = true, Margin = new Padding(3, 6, 3, 0) }); footer.Controls.Add(search); footer.Controls.Add(find);
    search.TextChanged += (s, e) => { Grid.Search = search.Text; RefreshFleet(); };
    find.Click += (s, e) => Grid.FindNext(search.Text, Grid.CurrentCell == null ? 0 : Grid.CurrentCell.RowIndex + 1);
    Grid.ColumnHeaderMouseClick += (s, e) => { if (e.Button == MouseButtons.Right && e.ColumnIndex > 0 && access.Can("actFilter")) Filter(e.ColumnIndex); };
    var rigs = TopMenu("矿机");
    Item(rigs, "actCheckAll", "全选", () => Grid.SelectVisible(true));
    Item(rigs, "actCheckNone", "全不选", () => Grid.SelectVisible(false));
    Item(rigs, "actInvert", "反选", Grid.Invert);
    Item(rigs, "actFilter", "按列筛选…", () => Filter(Grid.CurrentCell == null ? 1 : Math.Max(1, Grid.CurrentCell.ColumnIndex)));
    Item(rigs, "actStop", "停止", Stop);
    Item(rigs, "actGroup", "分组", () => SetMetadata("group", "分组"));
    Item(rigs, "actNote", "备注", () => SetMetadata("note", "备注"));
    Item(rigs, "actRemove", "删除", RemoveRigs);
    Item(rigs, "actExport", "导出", ExportGrid);

    var logMenu = TopMenu("日志");
    Item(logMenu, "actLogRead", "全部已读", () => { logs.ReadAll(); RefreshLogs(); });
    Item(logMenu, "actLogClear", "清除", ClearLogs);

    var os = TopMenu("OS");
    Item(os, "actOsConnect", "连接 OS", () => OsWeb.Configure(this, settings, Targets()));
    Item(os, "actOsDetails", "OS 明细/超频", OsDetails);
    Item(os, "actOsPage", "打开网页", OsPage);

    var upgrade = TopMenu("升级");
    Item(upgrade, "actUpgradeClient", "升级矿工", () => UpgradeRigs("client", "升级矿工"));
    Item(upgrade, "actInstallDriver", "安装驱动", () => UpgradeRigs("driver", "安装驱动"));
    Item(upgrade, "actUpgradeServer", "升级群控", UpgradeController);
    Item(upgrade, "actUpgradeLog", "查看升级日志", UpgradeLog);

    var manage = TopMenu("管理");
    Item(manage, "actServerSet", "群控设置", ServerSettings);
    Item(manage, "actRightMgr", "权限管理", ShowRights);
    Item(manage, "actRename", "修改本机名称", RenameComputer);

    status.LayoutHeightChanged += (s, e) => status.Height = status.GetPreferredSize(new Size(status.Width, 0)).Height;
    Controls.Add(Grid); Controls.Add(footer); Controls.Add(logList); Controls.Add(status); Controls.Add(menu);
    MainMenuStrip = menu;
    ApplyRights();
    timer.Tick += (s, e) => { RefreshFleet(); var rows = logs.Snapshot(); if (rows.Count != logCount) RefreshLogs(rows); };
    Shown += (s, e) => { RefreshFleet(); RefreshLogs(); timer.Start(); };
    FormClosed += (s, e) => { timer.Stop(); unread.Dispose(); };
  }
  private ToolStripMenuItem TopMenu(string text) { var item = new ToolStripMenuItem(text); menu.Items.Add(item); return item; }
  private void Item(ToolStripMenuItem parent, string name, string text, Action action) {
    var item = new ToolStripMenuItem(text) { Name = name };
    item.Click += (s, e) => { try { action(); } catch (Exception ex) { LightMessageBox.Show(this, UserText.Error(ex), text, MessageBoxButtons.OK); } };
    parent.DropDownItems.Add(item);
  }
  /// <summary>The checked rigs; none checked is refused with a message.</summary>
  private Worker[] Targets() {
    var targets = Grid.Targets().Select(fleet.Find).Where(w => w != null).ToArray();
    if (targets.Length == 0) throw new InvalidOperationException("请先勾选矿机");
    return targets;
  }
  /// <summary>Asks for one line of text through frmInput; null when cancelled.</summary>
  private string Ask(string title, string prompt, string value) {
    using (var dialog = new ResourceDialog("frmInput")) {
      dialog.Text = title; dialog.View.TextOf("lblPrompt", prompt); dialog.View.TextOf("edtValue", value);
      return dialog.ShowDialog(this) == DialogResult.OK ? dialog.View.TextOf("edtValue") : null;
    }
  }
  private void Filter(int column) {
    var text = Ask("按列筛选", "“" + FleetGrid.Headers[column] + "”包含（留空取消筛选）：", Grid.Filters.ContainsKey(column) ? Grid.Filters[column] : "");
    if (text == null) return;
    if (text == "") Grid.Filters.Remove(column); else Grid.Filters[column] = text;
    RefreshFleet();
  }
  public void RefreshFleet() {
    var now = DateTime.UtcNow; var workers = fleet.Snapshot();
    Grid.Show(workers, now);
    var online = workers.Where(w => w.Online(now, 60)).ToList();
    status.UpdateValues(workers.Count, Grid.Targets().Length, online.Count,
      online.Where(w => J.I(w.Data, "running") == 1).Sum(w => J.I(w.Data, "gpu_count")), online.Where(w => J.I(w.Data, "running") != 1).Sum(w => J.I(w.Data, "gpu_count")),
      online.Sum(w => double.Parse(J.S(w.Data, "power", "0"), CultureInfo.InvariantCulture)), network.Rate(), PortalText());
  }
  /// <summary>The portal's state once an account is set (the sync runs only then); none before.</summary>
  private string PortalText() { return J.S(settings.Snapshot(), "user_name") == "" ? "" : network.PortalOnline ? "在线" : "离线"; }
  /// <summary>Repeats folded and diagnostics hidden, newest first; unread rows in bold.</summary>
  public void RefreshLogs() { RefreshLogs(logs.Snapshot()); }
  private void RefreshLogs(List<Dictionary<string, object>> rows) {
    logCount = rows.Count;
    shownLogs = LogPresentation.Compact(rows).Take(500).ToList();
    logList.BeginUpdate(); logList.Items.Clear();
    foreach (var row in shownLogs) {
      var item = new ListViewItem(new[] { J.S(row, "time"), J.S(row, "worker"), LogPresentation.Message(row) });
      if (!J.B(row, "read")) item.Font = unread;
      if (J.I(row, "kind") == 3) item.ForeColor = Color.FromArgb(188, 57, 45);
      logList.Items.Add(item);
    }
    logList.EndUpdate();
  }
}
}
