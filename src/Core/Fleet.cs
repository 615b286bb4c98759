using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Bravato.Controller {
public sealed class Worker {
  public string Id = "", Group = "", Note = "", Address = "", Delivery = "";
  public int Port;
  /// <summary>"relay" for a rig last heard through the relay, "cloud" when its report says it is reached through the cloud, else "" (LAN).</summary>
  public string Route = "";
  public Dictionary<string, object> Data = new Dictionary<string, object>();
  public DateTime LastSeen = DateTime.MinValue;
  internal DateTime LastLan = DateTime.MinValue;
  internal string Pending = "";
  public string Name { get { return J.S(Data, "worker", Id); } }
  public bool Online(DateTime now, int seconds) { return LastSeen != DateTime.MinValue && (now - LastSeen).TotalSeconds <= seconds; }
  public Worker Copy() { var w = (Worker)MemberwiseClone(); w.Data = J.Clone(Data); return w; }
}

/// <summary>
/// The rigs known to this controller. Reports merge into what is known; group and note are kept in
/// the settings folder, liveness only comes from new packets.
/// </summary>
public sealed class Fleet {
  public const string Pending = "已发送，等待回报", Stopped = "已回报停止";
  private static readonly Dictionary<string, string> aliases = new Dictionary<string, string> { { "freespace", "disk_free" }, { "gpu_n_count", "gpu_count" } };
  private readonly object gate = new object();
  private readonly Dictionary<string, Worker> workers = new Dictionary<string, Worker>();
  private readonly string file;
  public Fleet(Settings settings) {
    file = Path.Combine(settings.Root, "workers.json");
    if (!File.Exists(file)) return;
    foreach (var item in J.List(J.Read(File.ReadAllText(file, Encoding.UTF8)))) {
      var d = J.Map(item);
      var w = new Worker { Id = J.S(d, "id"), Group = J.S(d, "group"), Note = J.S(d, "note"), Address = J.S(d, "address"), Port = J.I(d, "port"), Route = J.S(d, "route"), Data = J.Map(J.Get(d, "data")) };
      if (w.Id != "") workers[w.Id] = w;
    }
  }
  /// <summary>
  /// Merges a report. A relay copy is ignored while the rig's LAN route is fresh; a stop is
  /// confirmed only by a LAN report that carries running 0.
  /// </summary>
  public Worker Receive(Dictionary<string, object> status, IPEndPoint remote, bool relay) {
    var id = J.S(status, "pcid");
    if (id == "") return null;
    lock (gate) {
      var now = DateTime.UtcNow;
      Worker w;
      if (!workers.TryGetValue(id, out w)) workers[id] = w = new Worker { Id = id };
      else if (relay && (now - w.LastLan).TotalSeconds <= 60) return w.Copy();
      foreach (var item in status) {
        if (item.Key == "cmd" || item.Key == "_") continue;
        string key; w.Data[aliases.TryGetValue(item.Key, out key) ? key : item.Key] = item.Value;
      }
      if (status.ContainsKey("running") && J.I(status, "running") == 0) Stop(w);
      w.Address = remote.Address.ToString(); w.Port = remote.Port; w.LastSeen = now;
      w.Route = relay ? "relay" : J.B(status, "cloud") ? "cloud" : "";
      if (!relay) {
        w.LastLan = now;
        if (w.Pending == "stop_batch" && status.ContainsKey("running") && J.I(status, "running") == 0) { w.Delivery = Stopped; w.Pending = ""; }
      }
      return w.Copy();
    }
  }
  static void Stop(Worker w) { w.Data["running"] = 0; w.Data.Remove("speed"); w.Data["gpu"] = new object[0]; }
  public void Metadata(IEnumerable<string> ids, string key, string value) {
    lock (gate) foreach (var id in ids) { Worker w; if (!workers.TryGetValue(id, out w)) continue; if (key == "group") w.Group = value; else if (key == "note") w.Note = value; }
  }
  public Worker Find(string id) { lock (gate) { Worker w; return workers.TryGetValue(id, out w) ? w.Copy() : null; } }
  public List<Worker> Snapshot() { lock (gate) return workers.Values.Select(w => w.Copy()).ToList(); }
  /// <summary>A rig's log is taken only from the address the rig itself reports from.</summary>
  public bool OwnsLog(Dictionary<string, object> log, IPEndPoint remote, bool relay) {
    lock (gate) { Worker w; return workers.TryGetValue(J.S(log, "pcid1"), out w) && (relay ? w.Route == "relay" : w.Address == remote.Address.ToString()); }
  }
  public void MarkSent(string id, string command) { lock (gate) { Worker w; if (workers.TryGetValue(id, out w)) { w.Pending = command; w.Delivery = Pending; } } }
  /// <summary>The rig's own stop log confirms a stop before its next report.</summary>
  public void ObserveLog(string id, string message) {
    lock (gate) {
      Worker w;
      if (!workers.TryGetValue(id, out w) || !message.Contains("停止挖矿")) return;
      Stop(w);
      if (w.Pending == "stop_batch") { w.Delivery = Stopped; w.Pending = ""; }
    }
  }
  public void Save() {
    lock (gate) J.Save(file, workers.Values.Select(w => new Dictionary<string, object> { { "id", w.Id }, { "group", w.Group }, { "note", w.Note }, { "address", w.Address }, { "port", w.Port }, { "route", w.Route }, { "data", w.Data } }).ToArray());
  }
  public void Remove(IEnumerable<string> ids) { lock (gate) foreach (var id in ids) workers.Remove(id); Save(); }
}
}
