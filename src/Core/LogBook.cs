using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Bravato.Controller {
/// <summary>
/// The controller's log, one JSON row a line in the settings folder. Every call reads or rewrites
/// the file under a lock per file, so threads and other LogBooks on the same folder see one log.
/// </summary>
public sealed class LogBook {
  private static readonly Dictionary<string, object> locks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
  private readonly string file;
  private readonly object gate;
  public LogBook(string root) {
    Directory.CreateDirectory(root);
    file = Path.GetFullPath(Path.Combine(root, "logs.jsonl"));
    lock (locks) { if (!locks.TryGetValue(file, out gate)) locks[file] = gate = new object(); }
  }
  public void Add(string id, string worker, string msg, int kind, bool diagnostic, bool repair) {
    var row = new Dictionary<string, object> {
      { "time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "id", id }, { "worker", worker }, { "msg", msg },
      { "kind", kind }, { "diagnostic", diagnostic }, { "repair", repair }, { "read", false }
    };
    Locked(() => { using (var stream = Open(FileMode.Append)) { var line = Encoding.UTF8.GetBytes(J.Write(row) + "\n"); stream.Write(line, 0, line.Length); } });
  }
  public List<Dictionary<string, object>> Snapshot() {
    var rows = new List<Dictionary<string, object>>();
    Locked(() => rows = Rows());
    return rows;
  }
  public void ReadAll() { Locked(() => Rewrite(Rows().Select(r => { r["read"] = true; return r; }))); }
  public void Clear(Func<Dictionary<string, object>, bool> predicate) { Locked(() => Rewrite(Rows().Where(r => !predicate(r)))); }
  private List<Dictionary<string, object>> Rows() {
    if (!File.Exists(file)) return new List<Dictionary<string, object>>();
    string text;
    using (var stream = Open(FileMode.Open)) using (var reader = new StreamReader(stream, Encoding.UTF8)) text = reader.ReadToEnd();
    return text.Split('\n').Where(l => l.Trim() != "").Select(l => J.Map(J.Read(l))).ToList();
  }
  private void Rewrite(IEnumerable<Dictionary<string, object>> rows) {
    var text = string.Concat(rows.Select(r => J.Write(r) + "\n"));
    using (var stream = Open(FileMode.Create)) { var data = Encoding.UTF8.GetBytes(text); stream.Write(data, 0, data.Length); }
  }
  /// <summary>Another process holding the file makes the open wait and retry.</summary>
  private FileStream Open(FileMode mode) {
    for (var attempt = 0; ; attempt++) {
      try { return new FileStream(file, mode, mode == FileMode.Open ? FileAccess.Read : FileAccess.Write, FileShare.None); }
      catch (IOException) when (attempt < 50 && !(mode == FileMode.Open && !File.Exists(file))) { Thread.Sleep(20); }
    }
  }
  private void Locked(Action action) { lock (gate) action(); }
}
}
