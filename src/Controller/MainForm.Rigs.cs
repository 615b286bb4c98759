using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
/// <summary>Commands to the checked rigs, their group and note, the log list's actions, export and the controller's settings.</summary>
public sealed partial class MainForm {
  /// <summary>Each rig shows "已发送，等待回报" until its report or its stop log confirms the stop.</summary>
  private void Stop() {
    var targets = Targets();
    if (LightMessageBox.Show(this, "停止选中的 " + targets.Length + " 台矿机？", "停止", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
    foreach (var w in targets) network.Send(w, new Dictionary<string, object> { { "cmd", "stop_batch" } });
    RefreshFleet();
  }
  private void SetMetadata(string key, string title) {
    var targets = Targets();
    var text = Ask(title, "为选中的 " + targets.Length + " 台矿机设置" + title + "：", key == "group" ? targets[0].Group : targets[0].Note);
    if (text == null) return;
    fleet.Metadata(targets.Select(w => w.Id), key, text.Trim());
    fleet.Save();
    RefreshFleet();
  }
  /// <summary>A removed rig stays gone until it reports again.</summary>
  private void RemoveRigs() {
    var targets = Targets();
    if (LightMessageBox.Show(this, "删除选中的 " + targets.Length + " 台矿机？", "删除", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
    fleet.Remove(targets.Select(w => w.Id));
    RefreshFleet();
  }
  private void ClearLogs() {
    using (var dialog = new ResourceDialog("frmCleanOptions")) {
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      bool all = dialog.View.Get<CheckBox>("chkAll").Checked, read = dialog.View.Get<CheckBox>("chkRead").Checked;
      if (!all && !read) return;
      logs.Clear(row => all || J.B(row, "read"));
    }
    RefreshLogs();
  }
  /// <summary>The grid's rows, every cell through Export.CsvCell.</summary>
  private void ExportGrid() {
    bool visibleOnly;
    using (var dialog = new ResourceDialog("frmExport")) {
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      visibleOnly = dialog.View.Get<CheckBox>("chkVisibleOnly").Checked;
    }
    using (var save = new SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = "矿机列表.csv" }) {
      if (save.ShowDialog(this) != DialogResult.OK) return;
      Export.Write(save.FileName, ExportRows(visibleOnly));
    }
  }
  public IEnumerable<IEnumerable<string>> ExportRows(bool visibleOnly) {
    yield return FleetGrid.Headers.Skip(1);
    foreach (DataGridViewRow row in Grid.Rows)
      if (row.Visible || !visibleOnly) yield return row.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => Convert.ToString(c.Value));
  }
  /// <summary>Account, password (kept protected, never in plain text) and listen port; an invalid value is refused and nothing is saved.</summary>
  private void ServerSettings() {
    var current = settings.Snapshot();
    using (var dialog = new ResourceDialog("frmServerSet")) {
      dialog.View.TextOf("edtUser", J.S(current, "user_name"));
      dialog.View.TextOf("edtPort", J.S(current, "listen_port"));
      dialog.Ok("btnOK", () => {
        int port;
        var user = dialog.View.TextOf("edtUser").Trim(); var password = dialog.View.TextOf("edtPassword");
        if (!int.TryParse(dialog.View.TextOf("edtPort"), out port)) throw new ArgumentException("监听端口须为 1–65535");
        if (user != "" && !Settings.ValidLogin(user)) throw new ArgumentException("账号须为字母、数字、连字符或下划线，纯数字账号至少 6 位");
        settings.Update(x => { x["user_name"] = user; x["listen_port"] = port; if (password != "") x["password_dpapi"] = Settings.ProtectPassword(password); });
      });
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
    }
    if (J.I(settings.Snapshot(), "listen_port") != network.Port) network.Start();
  }
}
}
