/*
 * A rights-management dialog built from the "frmRightMgr" resource. A user list sits beside a
 * checkbox tree whose node names are right ids taken from AccessControl.Rights. Selecting a user
 * loads their rights into the tree. Checking a node cascades to its children and parent, then
 * immediately saves the full checked set through SaveUser. The loading flag blocks AfterCheck
 * while the code sets Checked itself. LocalMachine renames the computer through the Win32
 * SetComputerName call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
public sealed class RightsDialog : ResourceDialog {
  private readonly AccessControl access;
  private readonly ListView users;
  private readonly TreeView tree;
  private bool loading;
  public RightsDialog(AccessControl a) : base("frmRightMgr") {
    access = a;
    users = View.Get<ListView>("lvUsers");
    tree = View.Get<TreeView>("chkRightTree");
    tree.Nodes.AddRange(OriginalResourceTrees.Read("frmRightMgr", "chkRightTree"));
    // Each node's display text is matched to the second element of a Rights entry and replaced by
    // its first element, the id. First throws if a node's text has no matching entry.
    foreach (TreeNode node in OriginalResourceTrees.All(tree.Nodes)) node.Name = AccessControl.Rights.First(r => r[1] == node.Text)[0];
    tree.CollapseAll();
    users.SelectedIndexChanged += (s, e) => SelectUser();
    users.DoubleClick += (s, e) => Edit(Current());
    tree.AfterCheck += (sender, e) => {
      if (loading || Current() == null) return;
      var u = Current();
      try {
        loading = true;
        // loading is already true here, so these programmatic Checked changes do not re-enter this
        // handler.
        if (e.Node.Nodes.Count > 0) foreach (TreeNode child in OriginalResourceTrees.All(e.Node.Nodes)) child.Checked = e.Node.Checked;
        // A parent stays checked only while all of its children are checked. Unchecking one child
        // therefore unchecks the parent.
        if (e.Node.Parent != null) e.Node.Parent.Checked = e.Node.Parent.Nodes.Cast<TreeNode>().All(n => n.Checked);
        access.SaveUser(J.S(u, "id"), J.S(u, "name"), "", OriginalResourceTrees.All(tree.Nodes).Where(n => n.Checked).Select(n => n.Name));
      } catch (Exception ex) {
        LightMessageBox.Show(this, UserText.Error(ex));
      } finally {
        loading = false;
        // The tree is redrawn from the rights that Current() now returns, whether the save
        // succeeded or failed.
        SelectUser();
      }
    };
    View.Get<Button>("Button1").Click += (s, e) => Edit(null);
    View.Get<Button>("Button2").Click += (s, e) => {
      var u = Current();
      if (u == null) return;
      if (!access.Can("actRightMgr")) { LightMessageBox.Show(this, "没有权限管理权限"); return; }
      // The default button is No, so pressing Enter does not delete.
      if (LightMessageBox.Show(this, "删除用户 " + J.S(u, "name") + "？", "删除用户", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) try {
        access.Delete(J.S(u, "id"));
        Reload();
      } catch (Exception ex) {
        LightMessageBox.Show(this, UserText.Error(ex));
      }
    };
    View.Get<Button>("Button4").Click += (s, e) => Close();
    Reload();
    var menu = View.Popup("PopupMenu1", name => Edit(Current()));
    menu.Opening += (sender, e) => { menu.Items["N1"].Enabled = Current() != null; };
    users.MouseDown += (sender, e) => { if (e.Button == MouseButtons.Right) { var item = users.GetItemAt(e.X, e.Y); if (item != null) item.Selected = true; } };
  }
  /// <summary>
  /// The selected row's first column holds the user id. Each call looks that id up again in
  /// access.Users().
  /// </summary>
  private Dictionary<string, object> Current() => users.SelectedItems.Count == 0 ? null : access.Users().FirstOrDefault(u => J.S(u, "id") == users.SelectedItems[0].Text);
  private void Reload() {
    // The selected id is remembered across the rebuild. If it no longer exists, the first row is
    // selected.
    var selected = Current() == null ? "" : J.S(Current(), "id");
    users.Items.Clear();
    foreach (var u in access.Users()) {
      var item = new ListViewItem(new[] { J.S(u, "id"), J.S(u, "name") });
      users.Items.Add(item);
      item.Selected = item.Text == selected;
    }
    if (users.SelectedItems.Count == 0 && users.Items.Count > 0) users.Items[0].Selected = true;
    SelectUser();
  }
  private void SelectUser() { loading = true;
    try {
      var u = Current();
      var values = u == null ? new string[0] : J.List(J.Get(u, "rights")).Select(Convert.ToString).ToArray();
      // The third Grants argument is true only for users whose rights_schema, which defaults to 1,
      // is below 2.
      foreach (TreeNode n in OriginalResourceTrees.All(tree.Nodes)) n.Checked = AccessControl.Grants(values, n.Name, u != null && J.I(u, "rights_schema", 1) < 2);
      tree.Enabled = access.Can("actRightMgr");
    } finally { loading = false; }
  }
  private void Edit(Dictionary<string, object> u) { if (!access.Can("actRightMgr")) { LightMessageBox.Show(this, "没有权限管理权限"); return; }
    using var f = new ResourceDialog("frmAddUser");
    // first is read before saving. The very first user created gets every right, later new users
    // get none, and edited users keep their current rights.
    bool first = !access.HasUsers;
    // A new id is the highest numeric id plus one, padded to three digits. Existing ids 001 and
    // 007 give "008", and no users give "001". int.Parse throws on a non-numeric id.
    f.View.TextOf("edtUserId", u == null ? (access.Users().Select(x => int.Parse(J.S(x, "id"))).DefaultIfEmpty(0).Max() + 1).ToString("000") : J.S(u, "id"));
    f.View.TextOf("edtUserName", u == null ? "" : J.S(u, "name"));
    f.View.Get<TextBox>("edtUserId").ReadOnly = u != null;
    f.Ok("Button1", () => { string p = f.View.TextOf("edtPwd"); if (p != f.View.TextOf("edtPwd2")) throw new ArgumentException("两次密码不一致"); access.SaveUser(f.View.TextOf("edtUserId"), f.View.TextOf("edtUserName"), p, u != null ? J.List(J.Get(u, "rights")).Select(Convert.ToString) : first ? AccessControl.Rights.Select(r => r[0]) : new string[0]); });
    if (f.ShowDialog(this) == DialogResult.OK) Reload();
  }
}

public static class LocalMachine {
  [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)] private static extern bool SetComputerName(string name);
  /// <summary>
  /// The name passes through OsCompatibility.ParseWindows with the computer_name parameter before
  /// the Win32 call. A false return becomes a Win32Exception carrying the last error code.
  /// </summary>
  public static void Rename(string name) { OsCompatibility.ParseWindows(Commands.Parameters.First(p => p.Key == "computer_name"), name); if (!SetComputerName(name)) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()); }
}
}
