using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bravato.Controller;
using Xunit;

public class RightsTests {
  /// <summary>Answers the forms that open next, one step per new form, from a timer, so a modal ShowDialog in the code under test returns.</summary>
  static void Answer(params Action<Form>[] steps) {
    var queue = new Queue<Action<Form>>(steps); var seen = Application.OpenForms.Cast<Form>().ToList(); var timer = new Timer { Interval = 50 };
    timer.Tick += (s, e) => {
      var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !seen.Contains(f)); if (top == null) return;
      seen.Add(top); var step = queue.Dequeue(); if (queue.Count == 0) timer.Dispose();
      top.BeginInvoke(step, top);
    };
    timer.Start();
  }
  static Action<Form> Fill(string name, string pwd, string pwd2) {
    return f => { var d = (ResourceDialog)f; d.View.TextOf("edtUserName", name); d.View.TextOf("edtPwd", pwd); d.View.TextOf("edtPwd2", pwd2); d.View.Get<Button>("Button1").PerformClick(); };
  }
  /// <summary>Closes a message box and the dialog under it.</summary>
  static void CloseBoth(Form box) { box.Close(); Application.OpenForms.OfType<ResourceDialog>().Last().Close(); }
  static string[] Rights(AccessControl a, int user) { return J.List(J.Get(a.Users()[user], "rights")).Select(Convert.ToString).ToArray(); }

  [Fact]
  public void RightsDialogGivesFirstUserEveryRightLaterUsersNoneAndSavesTicks() {
    using (var c = new Controller(false)) {
      var access = new AccessControl(c.Settings);
      using (var dialog = new RightsDialog(access)) {
        dialog.Show();
        var tree = dialog.View.Get<TreeView>("chkRightTree"); var users = dialog.View.Get<ListView>("lvUsers");
        Assert.Equal(AccessControl.Rights.Select(r => r[0]), OriginalResourceTrees.All(tree.Nodes).Select(n => n.Name));
        Answer(Fill("admin", "pw1", "pw1"));
        dialog.View.Get<Button>("Button1").PerformClick();
        Assert.Equal(AccessControl.Rights.Select(r => r[0]), Rights(access, 0));
        Assert.All(OriginalResourceTrees.All(tree.Nodes), n => Assert.True(n.Checked));
        Answer(Fill("bob", "pw2", "pw2"));
        dialog.View.Get<Button>("Button1").PerformClick();
        Assert.Equal(new[] { "001", "002" }, access.Users().Select(u => J.S(u, "id")));
        Assert.Empty(Rights(access, 1));
        users.Items[1].Selected = true;
        Assert.All(OriginalResourceTrees.All(tree.Nodes), n => Assert.False(n.Checked));
        tree.Nodes.Find("actLogRead", true)[0].Checked = true;
        Assert.Equal(new[] { "actLogRead" }, Rights(access, 1));
        // A user without the user-management right cannot delete another user.
        Assert.True(access.Login("bob", "pw2"));
        users.Items[0].Selected = true;
        Answer(box => box.DialogResult = DialogResult.Yes);
        dialog.View.Get<Button>("Button2").PerformClick();
        Assert.Equal(new[] { "001", "002" }, access.Users().Select(u => J.S(u, "id")));
      }
    }
  }

  [Fact]
  public void StartAsksForLoginAndMenusFollowTheUsersRights() {
    using (var c = new Controller(false)) {
      var first = new AccessControl(c.Settings);
      first.SaveUser("001", "admin", "pw1", AccessControl.Rights.Select(r => r[0]));
      first.SaveUser("002", "bob", "pw2", new[] { "actLogRead" });
      var access = new AccessControl(c.Settings);
      Assert.True(access.HasUsers);
      Assert.False(access.Can("actLogRead"));
      using (var login = new LoginDialog(access)) {
        login.Show();
        login.View.TextOf("edtUser", "bob"); login.View.TextOf("edtPwd", "wrong");
        Answer(box => box.Close());
        login.View.Get<Button>("btnOK").PerformClick();
        Assert.Equal(DialogResult.None, login.DialogResult);
        login.View.TextOf("edtPwd", "pw2");
        login.View.Get<Button>("btnOK").PerformClick();
        Assert.Equal(DialogResult.OK, login.DialogResult);
      }
      using (var form = new MainForm(c.Settings, c.Fleet, c.Logs, c.Network, access)) {
        var entries = form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Cast<ToolStripItem>()).ToDictionary(i => i.Name);
        Assert.False(entries["actRightMgr"].Enabled);
        Assert.False(entries["actCheckAll"].Enabled);
      }
    }
  }

  [Fact]
  public void RenameRefusesAnInvalidComputerName() {
    Assert.Equal("计算机名须为 1–15 个字母、数字或连字符", Assert.Throws<ArgumentException>(() => LocalMachine.Rename("bad name")).Message);
    Assert.Equal("计算机名须为 1–15 个字母、数字或连字符", Assert.Throws<ArgumentException>(() => LocalMachine.Rename("name-longer-than-15")).Message);
  }

  [Fact]
  public void MismatchedPasswordsSaveNoUser() {
    using (var c = new Controller(false)) {
      var access = new AccessControl(c.Settings);
      using (var dialog = new RightsDialog(access)) {
        dialog.Show();
        Answer(Fill("admin", "pw1", "pw2"), CloseBoth);
        dialog.View.Get<Button>("Button1").PerformClick();
        Assert.False(access.HasUsers);
      }
    }
  }

  [Fact]
  public void NewUserNeedsPasswordAndEmptyPasswordKeepsTheStoredOne() {
    using (var c = new Controller(false)) {
      var access = new AccessControl(c.Settings);
      Assert.Throws<ArgumentException>(() => access.SaveUser("001", "admin", "", new string[0]));
      access.SaveUser("001", "admin", "pw1", new string[0]);
      access.SaveUser("001", "root", "", new string[0]);
      Assert.False(access.Login("root", "pw2"));
      Assert.True(access.Login("root", "pw1"));
      Assert.DoesNotContain("pw1", System.IO.File.ReadAllText(System.IO.Path.Combine(c.Root, "users.json")));
    }
  }

  [Fact]
  public void LegacyRecordsGrantEveryRightOfAListedGroup() {
    Assert.True(AccessControl.Grants(new[] { "grpLog" }, "actLogClear", true));
    Assert.False(AccessControl.Grants(new[] { "grpLog" }, "actLogClear", false));
    Assert.False(AccessControl.Grants(new[] { "grpLog" }, "actStop", true));
  }
}
