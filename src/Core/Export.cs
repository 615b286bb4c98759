using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Bravato.Controller {
public static class Export {
  /// <summary>Every cell is quoted with inner quotes doubled; a leading =, +, - or @ gets an apostrophe so a spreadsheet shows it as text.</summary>
  public static string CsvCell(string text) {
    text = text ?? "";
    if (text.Length > 0 && "=+-@".IndexOf(text[0]) >= 0) text = "'" + text;
    return "\"" + text.Replace("\"", "\"\"") + "\"";
  }
  /// <summary>Writes the rows as CSV in UTF-8 with a byte-order mark, which spreadsheets need to read Chinese text.</summary>
  public static void Write(string path, IEnumerable<IEnumerable<string>> rows) {
    File.WriteAllLines(path, rows.Select(r => string.Join(",", r.Select(CsvCell))), new UTF8Encoding(true));
  }
}

/// <summary>The catalog the controller hands to Network; only its constructor is used.</summary>
public sealed class Catalog {
  public readonly Settings Settings;
  public readonly bool Refresh;
  public Catalog(Settings settings, bool refresh) { Settings = settings; Refresh = refresh; }
}
}
