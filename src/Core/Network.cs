using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Bravato.Controller {
/// <summary>
/// The controller's network side: rigs' reports and clock requests over UDP, rigs' logs over TCP,
/// commands to rigs, and the portal's connection state. The constructor binds and logs nothing;
/// Start opens the listeners.
/// </summary>
public sealed partial class Network : IDisposable {
  private static readonly byte[] RegistrationBlock = { 0x4d, 0x03, 0xec, 0x66, 0x3c, 0x63, 0x95, 0x8b, 0xfc, 0x21, 0x27, 0x9f, 0x25, 0xd7, 0x70, 0x81 };
  private readonly Settings settings;
  private readonly Fleet fleet;
  private readonly LogBook logs;
  private readonly Catalog catalog;
  private readonly PortalConnectionState portal = new PortalConnectionState();
  private readonly Stopwatch clock = Stopwatch.StartNew();
  private UdpClient udp;
  private TcpListener tcp;
  private long traffic, lastTraffic, lastTicks;
  private string portalLogin;
  private volatile bool disposed;
  public int Port { get; private set; }
  public Network(Settings settings, Fleet fleet, LogBook logs, Catalog catalog) { this.settings = settings; this.fleet = fleet; this.logs = logs; this.catalog = catalog; }

  /// <summary>Opens the listeners on listen_port; called again after the port changes, it moves them.</summary>
  public void Start() {
    Stop();
    Port = J.I(settings.Snapshot(), "listen_port", 9169);
    udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
    tcp = new TcpListener(IPAddress.Any, Port); tcp.Start();
    var u = udp; var t = tcp;
    new Thread(() => ReceiveLoop(u)) { IsBackground = true, Name = "udp" }.Start();
    new Thread(() => AcceptLoop(t)) { IsBackground = true, Name = "tcp" }.Start();
    logs.Add("", "群控", "监听 UDP " + Port, 2, false, false);
    StartPortal();
  }
  private void Stop() {
    if (udp != null) { udp.Close(); udp = null; }
    if (tcp != null) { tcp.Stop(); tcp = null; }
  }
  private void ReceiveLoop(UdpClient socket) {
    while (!disposed) {
      IPEndPoint remote = null; byte[] data;
      try { data = socket.Receive(ref remote); } catch (SocketException) { continue; } catch (ObjectDisposedException) { return; }
      Interlocked.Add(ref traffic, data.Length);
      try { Handle(Wire.Decode(data), remote, remote.Equals(relayEndPoint)); } catch (Exception) { }
    }
  }
  private void Handle(Dictionary<string, object> message, IPEndPoint remote, bool relay) {
    if (J.S(message, "cmd") == "clock") {
      var reply = ClockReply.Create(message, DateTimeOffset.Now);
      if (reply != null) Send(Wire.Encode(reply), remote);
      return;
    }
    if (J.S(message, "cmd") != "broadcast") return;
    var known = fleet.Find(J.S(message, "pcid")) != null;
    var w = fleet.Receive(message, remote, relay);
    if (w != null && !known) logs.Add(w.Id, "群控", "矿机上线：" + w.Name, 2, false, false);
  }
  private void AcceptLoop(TcpListener listener) {
    while (!disposed) {
      TcpClient client;
      try { client = listener.AcceptTcpClient(); } catch (SocketException) { return; } catch (ObjectDisposedException) { return; }
      ThreadPool.QueueUserWorkItem(_ => ReadLog(client));
    }
  }
  /// <summary>A rig sends one packet and closes; its log is kept only when it comes from the rig's own address.</summary>
  private void ReadLog(TcpClient client) {
    using (client) try {
      client.ReceiveTimeout = 10000;
      var remote = (IPEndPoint)client.Client.RemoteEndPoint;
      var buffer = new MemoryStream();
      var stream = client.GetStream(); var chunk = new byte[8192]; int n;
      while ((n = stream.Read(chunk, 0, chunk.Length)) > 0 && buffer.Length < 1048576) buffer.Write(chunk, 0, n);
      Interlocked.Add(ref traffic, buffer.Length);
      var log = Wire.Decode(buffer.ToArray());
      if (J.S(log, "cmd") != "log" || !fleet.OwnsLog(log, remote, false)) return;
      var id = J.S(log, "pcid1");
      logs.Add(id, fleet.Find(id).Name, J.S(log, "msg"), J.I(log, "kind", 2), J.B(log, "diagnostic"), J.B(log, "repair"));
      fleet.ObserveLog(id, J.S(log, "msg"));
    } catch (Exception) { }
  }
  private void Send(byte[] packet, IPEndPoint to) {
    var socket = udp;
    if (socket == null) throw new InvalidOperationException("群控尚未开始监听");
    socket.Send(packet, packet.Length, to);
    Interlocked.Add(ref traffic, packet.Length);
  }
  /// <summary>Sends a command to the rig where it last reported from, and marks it sent unless told not to.</summary>
  public void Send(Worker worker, Dictionary<string, object> command, bool mark = true) {
    if (worker.Route == "relay") { command = J.Clone(command); command["pcid"] = worker.Id; }
    Send(Wire.Encode(command), new IPEndPoint(IPAddress.Parse(worker.Address), worker.Port));
    if (mark) fleet.MarkSent(worker.Id, J.S(command, "cmd"));
  }
  /// <summary>Traffic in KB/s since the previous call.</summary>
  public double Rate() {
    var now = clock.ElapsedTicks; var total = Interlocked.Read(ref traffic);
    var seconds = (now - lastTicks) / (double)Stopwatch.Frequency;
    var rate = seconds <= 0 ? 0 : (total - lastTraffic) / 1024.0 / seconds;
    lastTicks = now; lastTraffic = total;
    return rate;
  }
  public bool PortalOnline { get { return portal.IsOnline(DateTime.UtcNow); } }
  /// <summary>One login row per account, not one per recovery.</summary>
  public void PortalSyncSucceeded(DateTime now, Dictionary<string, object> snapshot) {
    portal.Succeeded(now);
    var login = J.S(snapshot, "user_name");
    if (portalLogin == login) return;
    portalLogin = login;
    logs.Add("", "群控", "网页群控已登录：" + login, 2, false, false);
  }
  /// <summary>A sustained outage writes one informational reminder.</summary>
  public void PortalSyncFailed(DateTime now) {
    if (portal.Failed(now)) logs.Add("", "群控", "网页群控连接中断，正在自动重试", 2, false, false);
  }
  /// <summary>
  /// The relay login: byte 0 = 34, byte 2 = 146, a fixed 16-byte block, the password digest's 16
  /// raw bytes, then the account in decimal digits.
  /// </summary>
  public static byte[] Registration(int account, string digest) {
    var packet = new byte[53];
    packet[0] = 34; packet[2] = 146;
    Array.Copy(RegistrationBlock, 0, packet, 3, 16);
    for (var i = 0; i < 16; i++) packet[19 + i] = Convert.ToByte(digest.Substring(i * 2, 2), 16);
    var text = Encoding.ASCII.GetBytes(account.ToString());
    Array.Copy(text, 0, packet, 35, Math.Min(text.Length, 18));
    return packet;
  }
  public void Dispose() { disposed = true; StopPortal(); Stop(); }
}
}
