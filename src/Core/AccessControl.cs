using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Bravato.Controller {
/// <summary>
/// The controller's users and their rights, kept in users.json in the settings folder with salted
/// PBKDF2 password hashes. With no users every right is granted; once users exist, only the
/// logged-in user's rights are.
/// </summary>
public sealed class AccessControl {
  /// <summary>Every right as {key, caption}: the main window's menu entries (key = the entry's Name) and their groups.</summary>
  public static readonly string[][] Rights = {
    new[] { "grpRigs", "矿机" }, new[] { "actCheckAll", "全选" }, new[] { "actCheckNone", "全不选" }, new[] { "actInvert", "反选" }, new[] { "actFilter", "按列筛选…" },
    new[] { "actStop", "停止" }, new[] { "actGroup", "分组" }, new[] { "actNote", "备注" }, new[] { "actRemove", "删除" }, new[] { "actExport", "导出" },
    new[] { "grpLog", "日志" }, new[] { "actLogRead", "全部已读" }, new[] { "actLogClear", "清除" },
    new[] { "grpOs", "OS" }, new[] { "actOsConnect", "连接 OS" }, new[] { "actOsDetails", "OS 明细/超频" }, new[] { "actOsPage", "打开网页" },
    new[] { "grpUpgrade", "升级" }, new[] { "actUpgradeClient", "升级矿工" }, new[] { "actInstallDriver", "安装驱动" }, new[] { "actUpgradeServer", "升级群控" }, new[] { "actUpgradeLog", "查看升级日志" },
    new[] { "grpManage", "管理" }, new[] { "actServerSet", "群控设置" }, new[] { "actRightMgr", "权限管理" }, new[] { "actRename", "修改本机名称" }
  };
  private readonly string file;
  private string current;
  public AccessControl(Settings settings) { file = Path.Combine(settings.Root, "users.json"); }
  public bool HasUsers => Load().Count > 0;
  /// <summary>The users without their password hashes.</summary>
  public List<Dictionary<string, object>> Users() {
    return Load().Select(u => new Dictionary<string, object> { { "id", J.S(u, "id") }, { "name", J.S(u, "name") }, { "rights", J.List(J.Get(u, "rights")) }, { "rights_schema", J.I(u, "rights_schema", 1) } }).ToList();
  }
  /// <summary>
  /// Adds or updates the user with this id. A password "" keeps the stored one (a new user needs
  /// one). A legacy record's rights are first read by the legacy rule, so nothing it granted is lost.
  /// The very first user, made while nobody is logged in, becomes the logged-in user.
  /// </summary>
  public void SaveUser(string id, string name, string password, IEnumerable<string> rights) {
    if (id == "" || !id.All(char.IsDigit)) throw new ArgumentException("编号须为数字");
    if (name.Trim() == "") throw new ArgumentException("用户名不能为空");
    var users = Load();
    var user = users.FirstOrDefault(u => J.S(u, "id") == id);
    if (user == null && password == "") throw new ArgumentException("新用户须设置密码");
    var keys = rights.ToArray();
    if (user != null && J.I(user, "rights_schema", 1) < 2) keys = Rights.Select(r => r[0]).Where(k => Grants(keys, k, true)).ToArray();
    if (user == null) users.Add(user = new Dictionary<string, object> { { "id", id } });
    user["name"] = name;
    user["rights"] = keys;
    user["rights_schema"] = 2;
    if (password != "") { var salt = new byte[16]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt); user["salt"] = Convert.ToBase64String(salt); user["hash"] = Hash(password, salt); }
    Store(users);
    if (current == null && users.Count == 1) current = id;
  }
  public void Delete(string id) { Store(Load().Where(u => J.S(u, "id") != id).ToList()); }
  /// <summary>True when the password matches the user with this id or name; that user is then the logged-in one.</summary>
  public bool Login(string user, string password) {
    var u = Load().FirstOrDefault(x => J.S(x, "id") == user || J.S(x, "name") == user);
    if (u == null || Hash(password, Convert.FromBase64String(J.S(u, "salt"))) != J.S(u, "hash")) return false;
    current = J.S(u, "id");
    return true;
  }
  public bool Can(string key) {
    var users = Load();
    if (users.Count == 0) return true;
    var u = users.FirstOrDefault(x => J.S(x, "id") == current);
    return u != null && Grants(J.List(J.Get(u, "rights")).Select(Convert.ToString).ToArray(), key, J.I(u, "rights_schema", 1) < 2);
  }
  /// <summary>
  /// Whether the listed rights grant the key. From rights_schema 2 on, a key is granted only when
  /// listed; a legacy record lists whole groups, so there a key is also granted when its group's key is listed.
  /// </summary>
  public static bool Grants(string[] values, string key, bool legacy) {
    if (values.Contains(key)) return true;
    return legacy && values.Contains(Group(key));
  }
  /// <summary>The group key a right belongs to: the nearest "grp" key before it in Rights.</summary>
  static string Group(string key) {
    if (key.StartsWith("grp")) return null;
    return Rights.Take(Array.FindIndex(Rights, r => r[0] == key) + 1).Select(r => r[0]).LastOrDefault(k => k.StartsWith("grp"));
  }
  static string Hash(string password, byte[] salt) { using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000)) return Convert.ToBase64String(kdf.GetBytes(32)); }
  List<Dictionary<string, object>> Load() { return File.Exists(file) ? J.List(J.Read(File.ReadAllText(file, Encoding.UTF8))).Select(J.Map).ToList() : new List<Dictionary<string, object>>(); }
  void Store(List<Dictionary<string, object>> users) { J.Save(file, users); }
}
}
