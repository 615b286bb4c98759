using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Bravato.Controller;

/// <summary>A fresh settings folder with a controller listening on a free port of this machine.</summary>
sealed class Controller : IDisposable {
  public readonly string Root = Path.Combine(Path.GetTempPath(), "bravato-tests-" + Guid.NewGuid().ToString("N"));
  public readonly Settings Settings;
  public readonly Fleet Fleet;
  public readonly LogBook Logs;
  public readonly Network Network;
  public readonly int Port;
  public Controller(bool start = true) {
    Settings = new Settings(Root);
    var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
    Settings.Update(x => x["listen_port"] = Port);
    Fleet = new Fleet(Settings); Logs = new LogBook(Root);
    Network = new Network(Settings, Fleet, Logs, new Catalog(Settings, false));
    if (start) Network.Start();
  }
  public static T Wait<T>(Func<T> value, int milliseconds = 5000) where T : class {
    for (var end = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < end; Thread.Sleep(20)) { var v = value(); if (v != null) return v; }
    return value();
  }
  public void Dispose() { Network.Dispose(); }
}

/// <summary>A rig's side of the wire, on a UDP socket of its own.</summary>
sealed class Rig : IDisposable {
  public readonly UdpClient Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
  readonly int controller;
  public Rig(int controllerPort) { controller = controllerPort; Udp.Client.ReceiveTimeout = 5000; }
  public void Send(Dictionary<string, object> message) { var p = Wire.Encode(message); Udp.Send(p, p.Length, new IPEndPoint(IPAddress.Loopback, controller)); }
  public Dictionary<string, object> Receive() { var from = new IPEndPoint(IPAddress.Any, 0); return Wire.Decode(Udp.Receive(ref from)); }
  public void Report(string id, string name, int running, int gpus) { Send(new Dictionary<string, object> { { "cmd", "broadcast" }, { "pcid", id }, { "worker", name }, { "running", running }, { "gpu_count", gpus } }); }
  public void Log(string id, string message) {
    using (var tcp = new TcpClient()) {
      tcp.Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
      tcp.Connect(IPAddress.Loopback, controller);
      var p = Wire.Encode(new Dictionary<string, object> { { "cmd", "log" }, { "pcid1", id }, { "msg", message }, { "kind", 2 } });
      tcp.GetStream().Write(p, 0, p.Length);
    }
  }
  public void Dispose() { Udp.Close(); }
}
