using System;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
public sealed partial class MainForm {
  /// <summary>Client upgrade or driver install: the chosen package's command goes to each checked rig.</summary>
  private void UpgradeRigs(string kind, string title) {
    var targets = Targets();
    var linux = targets.All(w => J.B(w.Data, "os"));
    if (!linux && targets.Any(w => J.B(w.Data, "os"))) throw new InvalidOperationException("请只勾选同一系统（Windows 或 Linux）的矿机。");
    using (var dialog = new PackageDialog(settings, kind, linux, false, targets.Select(w => J.S(w.Data, "app_ver")).ToArray())) {
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      foreach (var worker in targets) network.Send(worker, dialog.Command);
    }
    RefreshFleet();
  }
  private void UpgradeController() {
    using (var dialog = new PackageDialog(settings, "server")) {
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      LightMessageBox.Show(this, "新版群控已下载并解压，等待安装：" + Environment.NewLine + dialog.UpdateStage + Environment.NewLine +
        "退出群控后用其中的 bravato-controller.exe 替换当前程序即可完成升级。", "升级群控", MessageBoxButtons.OK);
    }
  }
  private void UpgradeLog() {
    using (var dialog = new PackageDialog(settings, "server", false, true)) dialog.ShowDialog(this);
  }
}
}
