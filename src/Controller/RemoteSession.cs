using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Bravato.Controller {
/// <summary>
/// A rig's screen: Start opens a TCP listener here and asks the rig through dispatch
/// ({"cmd":"screen_start","port":P,"screen":n}) to connect to it. The rig then streams frames,
/// each a 4-byte big-endian length and a PNG/JPEG/BMP image; input goes back on the same
/// connection as JSON lines {"cmd":"input","command":c,"x":x,"y":y}.
/// </summary>
internal sealed class RemoteSession : IDisposable {
  private readonly Worker worker;
  private readonly Func<Dictionary<string, object>, bool> dispatch;
  private readonly int screen;
  private TcpListener listener;
  private volatile TcpClient client;
  private volatile bool disposed;
  public Action<Bitmap> Frame;
  public Action<string> Failed;
  public bool Connected { get { var c = client; return c != null && c.Connected && !disposed; } }
  public RemoteSession(Settings settings, Worker worker, Network network, Func<Dictionary<string, object>, bool> dispatch, int n) {
    this.worker = worker; this.dispatch = dispatch; screen = n;
  }
  public void Start() {
    listener = new TcpListener(IPAddress.Any, 0); listener.Start();
    new Thread(Run) { IsBackground = true, Name = "screen " + worker.Id }.Start();
  }
  private void Run() {
    try {
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      if (!dispatch(new Dictionary<string, object> { { "cmd", "screen_start" }, { "port", port }, { "screen", screen } })) { Fail("矿机不可达"); return; }
      var accept = listener.BeginAcceptTcpClient(null, null);
      if (!accept.AsyncWaitHandle.WaitOne(20000)) { Fail("矿机未回传画面"); return; }
      client = listener.EndAcceptTcpClient(accept); listener.Stop();
      var stream = client.GetStream(); var head = new byte[4];
      while (!disposed) {
        Read(stream, head);
        var length = head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
        if (length <= 0 || length > 16 * 1048576) throw new IOException("画面数据无效");
        var data = new byte[length]; Read(stream, data);
        Frame?.Invoke(new Bitmap(new MemoryStream(data)));
      }
    } catch (Exception) { Fail("远控连接已断开"); }
  }
  private static void Read(Stream stream, byte[] buffer) {
    for (int at = 0, n; at < buffer.Length; at += n) if ((n = stream.Read(buffer, at, buffer.Length - at)) <= 0) throw new IOException("远控连接已断开");
  }
  private void Fail(string message) { if (!disposed) Failed?.Invoke(message); }
  public void Input(int command, int x, int y) {
    var line = Encoding.UTF8.GetBytes(J.Write(new Dictionary<string, object> { { "cmd", "input" }, { "command", command }, { "x", x }, { "y", y } }) + "\n");
    lock (this) client.GetStream().Write(line, 0, line.Length);
  }
  public void Dispose() {
    disposed = true;
    try { listener.Stop(); } catch (Exception) { }
    var c = client; if (c != null) c.Close();
  }
}
}
