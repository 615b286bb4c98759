using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
public sealed class PackageDialog : ResourceDialog {
  private readonly Packages packages;
  private readonly Settings settings;
  private readonly bool linux;
  private readonly string type;
  private readonly bool logOnly;
  private readonly string[] installed;
  private readonly CancellationTokenSource cancel = new CancellationTokenSource();
  private readonly ComboBox versions;
  private readonly Button ok;
  private readonly TextBox log;
  private readonly string originalTitle;
  private List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
  private bool busy;
  public Dictionary<string, object> Command;
  public string Staged;
  public string UpdateStage;
  public Dictionary<string, object> Selected;
  public PackageDialog(Settings settings, string kind, bool isLinux = false, bool showLogOnly = false, string[] installedVersions = null)
    : base("frmUpdate") {
    this.settings = settings;
    installed = installedVersions;
    linux = isLinux;
    logOnly = showLogOnly;
    packages = new Packages(settings);
    type = kind;
    Text = showLogOnly ? "查看升级日志" : (kind == "driver" ? "安装驱动" : (kind == "client" ? "升级矿工" : "升级群控"));
    originalTitle = Text;
    versions = View.Get<ComboBox>("cbVer");
    ok = View.Get<Button>("btnOK");
    log = View.Get<TextBox>("mmoLog");
    log.ReadOnly = true;
    ok.DialogResult = DialogResult.None;
    ok.Enabled = false;
    ok.Text = "确定";
    log.Clear();
    if (logOnly) {
      View.Get<Button>("Button2").Visible = false;
      ok.Enabled = true;
    }
    versions.SelectedIndexChanged += delegate { ShowEntry(); };
    ok.Click += delegate {
      if (logOnly) Close();
      else Prepare();
    };
    Shown += async delegate { await LoadList(); };
    FormClosing += delegate { cancel.Cancel(); };
  }

  private async Task LoadList() {
    log.Text = "正在获取版本列表…";
    try {
      // The list is fetched off the UI thread; by the time it returns the form may be closed, so
      // the check below must come before any control is touched.
      entries = await Task.Run(() => packages.List(type, linux, cancel.Token));
      if (IsDisposed || cancel.IsCancellationRequested) return;
      // Controller self-updates are narrowed to packages that pass IsControllerPackage; the
      // log-only view still lists everything.
      if (type == "server" && !logOnly) entries = entries.Where(IsControllerPackage).ToList();
      versions.Items.Clear();
      versions.Items.AddRange(entries.Select(p => (object)(J.S(p, "name", J.S(p, "ver", "")) + "  " + J.S(p, "update", ""))).ToArray());
      if (entries.Count > 0) versions.SelectedIndex = 0;
      if (entries.Count == 0) log.Text = type == "server" && !logOnly ? "暂无适用于当前群控的在线更新。" : "云端没有可用版本";
    } catch (Exception ex) {
      // Errors after closing are swallowed, since the log box may already be disposed.
      if (!IsDisposed && !cancel.IsCancellationRequested) log.Text = "加载失败：" + UserText.Error(ex);
    }
  }

  public static bool IsControllerPackage(Dictionary<string, object> entry) {
    return J.S(entry, "product", "") == "bravato-controller" &&
      J.S(entry, "exe", "").Equals("bravato-controller.exe", StringComparison.OrdinalIgnoreCase) &&
      J.S(entry, "ext", "").Equals("zip", StringComparison.OrdinalIgnoreCase) &&
      J.S(entry, "sha256", "").Length == 64 && J.S(entry, "sha256", "").All(Uri.IsHexDigit) && Packages.Hash(J.S(entry, "hash", "")) &&
      Packages.ControllerVersion(J.S(entry, "ver", "")) >= new Version(5, 0, 0, 0);
  }

  private void ShowEntry() {
    if (versions.SelectedIndex < 0) return;
    Selected = entries[versions.SelectedIndex];
    log.Text = string.Join(Environment.NewLine, J.List(J.Get(Selected, "log")).Select(x => Convert.ToString(x)));
    if (log.Text == "") log.Text = J.S(Selected, "desc", "");
    // For the controller, anything at or below 5.0.11 counts as current. For clients, the package
    // is current only when every installed version is at least the selected one; an empty or null
    // list never counts as current.
    var current = (type == "server" && Packages.ControllerVersion(J.S(Selected, "ver", "")) <= Packages.ControllerVersion("5.0.11")) ||
      (type == "client" && installed != null && installed.Length > 0 && installed.All(v => Packages.ControllerVersion(v) >= Packages.ControllerVersion(J.S(Selected, "ver", ""))));
    if (current && !logOnly) log.Text = (type == "client" ? "所选客户端已是此版本或更新版本，无需升级。" : "当前群控已是此版本或更新版本，无需升级。") +
      Environment.NewLine + Environment.NewLine + log.Text;
    // OK stays disabled for current versions, entries flagged "1logonly" and entries whose hash
    // Packages.Hash rejects, unless the dialog only shows logs.
    ok.Enabled = logOnly || (!current && !J.B(Selected, "1logonly", false) && Packages.Hash(J.S(Selected, "hash", "")));
  }

  private void Prepare() {
    // The busy flag blocks a second click while the transfer dialog is open.
    if (busy || Selected == null) return;
    busy = true;
    ok.Enabled = false;
    versions.Enabled = false;
    try {
      if (type == "server") {
        // The controller checks are repeated here because Selected can change between display and
        // confirmation.
        if (!IsControllerPackage(Selected) || Packages.ControllerVersion(J.S(Selected, "ver", "")) <= Packages.ControllerVersion("5.0.11"))
          throw new InvalidOperationException("此版本不适用于当前群控。");
      }
      // A clone is staged so later selection changes cannot alter the package being downloaded.
      var selected = J.Clone(Selected);
      using (var transfer = new TransferDialog("下载安装包", J.S(selected, "name", J.S(selected, "ver", "")),
        (token, progress) => Staged = packages.Stage(type, selected, token, progress))) {
        if (transfer.ShowDialog(this) != DialogResult.OK) return;
      }
      // The transfer dialog is modal, so the form may have closed while it ran.
      if (IsDisposed) return;
      if (type != "server") Command = packages.Command(type, selected);
      else UpdateStage = SelfUpdate.Prepare(Staged, settings.Root, J.S(selected, "ver", ""));
      DialogResult = DialogResult.OK;
      Close();
    } catch (Exception ex) {
      if (!IsDisposed && !cancel.IsCancellationRequested) LightMessageBox.Show(this, UserText.Error(ex), originalTitle, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
    } finally {
      busy = false;
      if (!IsDisposed) {
        ok.Text = "确定";
        // Re-evaluating the entry restores OK's enabled state according to the same rules as on
        // selection.
        if (Selected != null) ShowEntry();
        versions.Enabled = true;
      }
    }
  }

  protected override void Dispose(bool disposing) {
    // Cancelling here stops an in-flight list request whose continuation would otherwise touch
    // disposed controls.
    if (disposing) cancel.Cancel();
    base.Dispose(disposing);
  }
}

}
