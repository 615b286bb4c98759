using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Bravato.Controller {
/// <summary>
/// The web portal and the relay, once an account is set. Every 5 s a sync posts JSON to
/// {cloud_url}api/portal/sync:
///   {"account": user_name, "account_id": RelayAccount, "hash": RelayHash(),
///    "fleet": [{"id","name","group","note","online","running","gpu_count","speed","power","route","delivery"}],
///    "maintenance": PortalMaintenance rows since login, "replies": [answers to the previous requests]}
/// and the portal answers {"requests": [{"id", "type", ...}]}, a type being
///   "screen" (device) -> reply "session"; "snapshot" (session or device) -> reply "snapshot";
///   "input" (session or device, command, x, y); "close" (session or device);
///   "command" (device, cmd: the command for the rig).
/// Each reply is {"id", "type", "device", "ok", "error"?, "session"?, "snapshot"?}.
/// Every 30 s the relay registration goes from the listening socket to relay_host:relay_port.
/// </summary>
public sealed partial class Network {
  private readonly Dictionary<string, PortalScreen> screens = new Dictionary<string, PortalScreen>();
  private readonly List<object> replies = new List<object>();
  private Timer portalTimer, relayTimer;
  private volatile IPEndPoint relayEndPoint;
  private DateTime loginTime;
  private int syncing;

  private void StartPortal() {
    if (portalTimer != null) return;
    var now = DateTime.Now; loginTime = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
    portalTimer = new Timer(_ => Sync(), null, 0, 5000);
    relayTimer = new Timer(_ => Register(), null, 0, 30000);
  }
  private void StopPortal() {
    if (portalTimer != null) { portalTimer.Dispose(); relayTimer.Dispose(); }
    lock (screens) { foreach (var screen in screens.Values) screen.Dispose(); screens.Clear(); }
  }
  private void Register() {
    try {
      var s = settings.Snapshot();
      if (disposed || J.S(s, "user_name") == "") return;
      var address = Dns.GetHostAddresses(J.S(s, "relay_host")).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
      relayEndPoint = new IPEndPoint(address, J.I(s, "relay_port"));
      Send(Registration(settings.RelayAccount, settings.RelayHash()), relayEndPoint);
    } catch (Exception) { }
  }
  private void Sync() {
    var s = settings.Snapshot();
    if (disposed || J.S(s, "user_name") == "" || Interlocked.Exchange(ref syncing, 1) == 1) return;
    try {
      object[] sent; lock (replies) sent = replies.ToArray();
      var now = DateTime.UtcNow;
      var body = new Dictionary<string, object> {
        { "account", J.S(s, "user_name") }, { "account_id", settings.RelayAccount }, { "hash", settings.RelayHash() },
        { "fleet", fleet.Snapshot().Select(w => new Dictionary<string, object> { { "id", w.Id }, { "name", w.Name }, { "group", w.Group }, { "note", w.Note },
          { "online", w.Online(now, 60) }, { "running", J.I(w.Data, "running") }, { "gpu_count", J.I(w.Data, "gpu_count") }, { "speed", J.S(w.Data, "speed") },
          { "power", J.S(w.Data, "power") }, { "route", w.Route }, { "delivery", w.Delivery } }).ToArray() },
        { "maintenance", PortalMaintenance.Snapshot(logs.Snapshot(), loginTime, DateTime.Now) }, { "replies", sent }
      };
      string answer;
      try {
        var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(J.S(s, "cloud_url")), "api/portal/sync"));
        request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.Timeout = request.ReadWriteTimeout = 10000;
        var data = Encoding.UTF8.GetBytes(J.Write(body));
        using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
        using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) answer = reader.ReadToEnd();
      } catch (Exception) { PortalSyncFailed(DateTime.UtcNow); return; }
      lock (replies) replies.RemoveRange(0, sent.Length);
      PortalSyncSucceeded(DateTime.UtcNow, s);
      foreach (var item in J.List(J.Get(J.Map(J.Read(answer)), "requests"))) { var reply = Answer(J.Map(item)); lock (replies) replies.Add(reply); }
    } catch (Exception) { } finally { syncing = 0; }
  }
  private Dictionary<string, object> Answer(Dictionary<string, object> r) {
    var type = J.S(r, "type");
    var reply = new Dictionary<string, object> { { "id", J.S(r, "id") }, { "type", type }, { "device", J.S(r, "device") } };
    try {
      if (type == "screen") {
        var w = Rig(r);
        var screen = new PortalScreen(this, w, settings, c => { Send(fleet.Find(w.Id) ?? w, c, false); return true; });
        lock (screens) screens[screen.ID] = screen;
        reply["session"] = screen.ID;
      } else if (type == "command") Send(Rig(r), J.Map(J.Get(r, "cmd")));
      else {
        PortalScreen screen;
        lock (screens) {
          foreach (var closed in screens.Where(x => x.Value.Closed).ToList()) screens.Remove(closed.Key);
          screen = screens.Values.LastOrDefault(x => x.ID == J.S(r, "session") || J.S(r, "session") == "" && x.Device == J.S(r, "device"));
        }
        if (screen == null) throw new IOException("远控会话已关闭");
        reply["session"] = screen.ID; reply["device"] = screen.Device;
        if (type == "snapshot") reply["snapshot"] = screen.Snapshot();
        else if (type == "input") screen.Input(J.I(r, "command"), J.I(r, "x"), J.I(r, "y"));
        else if (type == "close") screen.Dispose();
        else throw new InvalidOperationException("未知的网页请求：" + type);
      }
      reply["ok"] = true;
    } catch (Exception ex) { reply["ok"] = false; reply["error"] = ex.Message; }
    return reply;
  }
  private Worker Rig(Dictionary<string, object> r) { var w = fleet.Find(J.S(r, "device")); if (w == null) throw new InvalidOperationException("矿机不存在：" + J.S(r, "device")); return w; }
}
}
