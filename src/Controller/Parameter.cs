/*
 * Describes one setting and turns user text into a typed value according to Kind. "bool" accepts
 * 1/是 or 0/否. "int" and "number" must parse within Min–Max, and "int" must also be whole. Anything
 * else stays a string, limited in length and control characters, with extra rules for the "worker"
 * and "computer_name" keys. Invalid input throws ArgumentException.
 */
using System;
using System.Linq;

namespace Bravato.Controller {
public sealed class Parameter {
  public readonly string Key, Name, Status, Control, Kind; public readonly double Min, Max;
  public Parameter(string key, string name, string status, string control, string kind, double min = 0, double max = 65535) { Key = key; Name = name; Status = status; Control = control; Kind = kind; Min = min; Max = max; }
  public object Parse(string text) {
    if (Kind == "bool") { if (text == "1" || text == "是") return true; if (text == "0" || text == "否") return false; throw new ArgumentException(Name + "请选择是或否"); }
    // Example with Min 0 and Max 65535: "12.0" as int returns 12, "12.5" is rejected because it
    // differs from its truncation, and "70000" is out of range.
    if (Kind == "int" || Kind == "number") { double v; if (!double.TryParse(text, out v) || double.IsNaN(v) || double.IsInfinity(v) || v < Min || v > Max || (Kind == "int" && v != Math.Truncate(v))) throw new ArgumentException(Name + "须为 " + Min + "–" + Max); return Kind == "int" ? (int)v : v; }
    if (text.Length > 2048 || text.Any(char.IsControl)) throw new ArgumentException(Name + "包含无效字符或过长");
    if (Key == "worker") { if (text.Length < 1 || text.Length > 64) throw new ArgumentException("矿工名须为 1–64 个字符"); }
    // Each character of the computer name must be a letter, a digit or a hyphen, within 1–15
    // characters.
    if (Key == "computer_name") { if (text.Length < 1 || text.Length > 15 || text.Any(c => !char.IsLetterOrDigit(c) && c != '-')) throw new ArgumentException("计算机名须为 1–15 个字母、数字或连字符"); }
    return text;
  }
  public override string ToString() { return Name; }
}
}
