using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Bravato.Controller {
/// <summary>
/// The controller's settings file in the settings folder. Keys pointing at outside services keep
/// the maker's defaults and may be pointed elsewhere in settings.json.
/// </summary>
public sealed class Settings {
  private readonly object gate = new object();
  private Dictionary<string, object> values;
  public string Root { get; }
  public string FileName { get; }
  public Settings(string root) {
    Root = root;
    Directory.CreateDirectory(root);
    FileName = Path.Combine(root, "settings.json");
    values = Defaults();
    if (File.Exists(FileName)) foreach (var item in J.Map(J.Read(File.ReadAllText(FileName, Encoding.UTF8)))) values[item.Key] = item.Value;
  }
  static Dictionary<string, object> Defaults() {
    return new Dictionary<string, object> {
      { "listen_port", 9169 }, { "user_name", "" }, { "password_dpapi", "" },
      { "cloud_url", "https://cloud.example/" }, { "relay_host", "relay.example" }, { "relay_port", 9170 },
      { "update_url", "https://update.example/" }
    };
  }
  public Dictionary<string, object> Snapshot() { lock (gate) return J.Clone(values); }
  /// <summary>
  /// Applies the change to a copy, validates and writes it, and only then swaps it in; an invalid
  /// value throws and changes nothing.
  /// </summary>
  public void Update(Action<Dictionary<string, object>> change) {
    lock (gate) {
      var next = J.Clone(values);
      change(next);
      var port = J.I(next, "listen_port", 0);
      if (port < 1 || port > 65535) throw new ArgumentException("监听端口须为 1–65535");
      J.Save(FileName, next);
      values = next;
    }
  }
  /// <summary>
  /// The relay's numeric account: the portal's resolved id while the login is the one it was
  /// resolved for, else an all-digit login itself, else 0.
  /// </summary>
  public int RelayAccount {
    get {
      var s = Snapshot(); var user = J.S(s, "user_name"); int id;
      if (user != "" && user == J.S(s, "portal_account_login")) return J.I(s, "portal_account_id");
      return user.All(char.IsDigit) && int.TryParse(user, out id) ? id : 0;
    }
  }
  public string RelayHash() { return J.Digest(Secrets.Read(J.S(Snapshot(), "password_dpapi")) + "q*k#k1e"); }
  /// <summary>Letters (any script), digits, hyphens and underscores, 1–32 long; an all-digit account needs at least 6 digits.</summary>
  public static bool ValidLogin(string name) {
    if (string.IsNullOrEmpty(name) || name.Length > 32 || name.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_')) return false;
    return !name.All(char.IsDigit) || name.Length >= 6;
  }
  public static string ProtectPassword(string text) { return Secrets.Protect(text); }
}
}
