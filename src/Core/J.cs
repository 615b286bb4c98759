using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Bravato.Controller {
/// <summary>
/// JSON helpers over the Dictionary&lt;string,object&gt; and object[] shapes that JavaScriptSerializer gives.
/// </summary>
public static class J {
  public static object Get(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) ? v : null; }
  public static string S(Dictionary<string, object> d, string key, string fallback = "") { var v = Get(d, key); return v == null ? fallback : Convert.ToString(v, CultureInfo.InvariantCulture); }
  public static int I(Dictionary<string, object> d, string key, int fallback = 0) {
    var v = Get(d, key); double n;
    if (v is bool) return (bool)v ? 1 : 0;
    return v != null && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? (int)n : fallback;
  }
  public static bool B(Dictionary<string, object> d, string key, bool fallback = false) {
    var v = Get(d, key);
    if (v is bool) return (bool)v;
    if (v == null) return fallback;
    var text = Convert.ToString(v, CultureInfo.InvariantCulture);
    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>The same dictionary when the value is one, so callers may change it in place; otherwise a new empty one.</summary>
  public static Dictionary<string, object> Map(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
  public static object[] List(object value) {
    if (value is object[] array) return array;
    if (value is IEnumerable items && !(value is string) && !(value is IDictionary)) return items.Cast<object>().ToArray();
    return new object[0];
  }
  public static Dictionary<string, object> Clone(Dictionary<string, object> d) { return d == null ? null : (Dictionary<string, object>)Copy(d); }
  static object Copy(object value) {
    if (value is Dictionary<string, object> map) return map.ToDictionary(x => x.Key, x => Copy(x.Value));
    if (value is IEnumerable items && !(value is string)) return items.Cast<object>().Select(Copy).ToArray();
    return value;
  }
  static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 }; }
  public static string Write(object value) { return Serializer().Serialize(value); }
  public static object Read(string text) { return Serializer().DeserializeObject(text); }
  /// <summary>Writes the value as JSON to a temporary file first and then swaps it in, so a reader never sees half a file.</summary>
  public static void Save(string file, object value) {
    var temp = file + ".tmp";
    File.WriteAllText(temp, Write(value), new UTF8Encoding(false));
    if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
  }
  public static string Digest(string text) {
    using (var md5 = MD5.Create()) return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
  }
}
}
