using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
public sealed partial class MainForm {
  private readonly AccessControl access;
  /// <summary>Enables each named menu entry only when the logged-in user has that right.</summary>
  private void ApplyRights() { foreach (var item in Entries(menu.Items)) item.Enabled = access.Can(item.Name); }
  static IEnumerable<ToolStripMenuItem> Entries(ToolStripItemCollection items) { return items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(Entries(i.DropDownItems))).Where(i => i.Name != ""); }
  private void ShowRights() { using (var dialog = new RightsDialog(access)) dialog.ShowDialog(this); ApplyRights(); }
  private void RenameComputer() {
    var name = Ask("修改本机名称", "新的计算机名：", Environment.MachineName);
    if (name == null) return;
    LocalMachine.Rename(name);
    LightMessageBox.Show(this, "计算机名已改为 " + name + "，重启后生效。", "修改本机名称", MessageBoxButtons.OK);
  }
}

/// <summary>Asks for a user and password at start; a wrong password is refused and the dialog stays open.</summary>
public sealed class LoginDialog : ResourceDialog {
  public LoginDialog(AccessControl access) : base("frmLogin") {
    StartPosition = FormStartPosition.CenterScreen;
    Ok("btnOK", () => { if (!access.Login(View.TextOf("edtUser"), View.TextOf("edtPwd"))) throw new ArgumentException("用户名或密码错误"); });
  }
}
}
