using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Bravato.Controller;
using Xunit;

/// <summary>The portal's side of a sync, on an HttpListener: keeps the bodies, answers the queued requests.</summary>
sealed class Cloud : IDisposable {
  readonly HttpListener http = new HttpListener();
  readonly List<Dictionary<string, object>> bodies = new List<Dictionary<string, object>>();
  readonly List<object> queue = new List<object>();
  public readonly string Url;
  public Cloud() {
    var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
    http.Prefixes.Add(Url); http.Start();
    new Thread(() => {
      try {
        while (true) {
          var context = http.GetContext(); object[] requests;
          var body = J.Map(J.Read(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd()));
          lock (bodies) { bodies.Add(body); requests = queue.ToArray(); queue.Clear(); }
          var data = Encoding.UTF8.GetBytes(J.Write(new Dictionary<string, object> { { "requests", requests } }));
          context.Response.OutputStream.Write(data, 0, data.Length); context.Response.Close();
        }
      } catch (Exception) { }
    }) { IsBackground = true }.Start();
  }
  public void Queue(params string[] requests) { lock (bodies) queue.AddRange(requests.Select(J.Read)); }
  public Dictionary<string, object> Body(Func<Dictionary<string, object>, bool> match) { lock (bodies) return bodies.LastOrDefault(match); }
  public Dictionary<string, object> Reply(string id) {
    var body = Controller.Wait(() => Body(b => J.List(J.Get(b, "replies")).Any(r => J.S(J.Map(r), "id") == id)), 15000);
    return J.Map(J.List(J.Get(body, "replies")).First(r => J.S(J.Map(r), "id") == id));
  }
  public void Dispose() { http.Close(); }
}

public class PortalTests {
  static Controller Signed(Cloud cloud, int relayPort = 1) {
    var c = new Controller(false);
    c.Settings.Update(x => { x["user_name"] = "100001"; x["cloud_url"] = cloud == null ? "http://127.0.0.1:1/" : cloud.Url; x["relay_host"] = "127.0.0.1"; x["relay_port"] = relayPort; });
    c.Network.Start();
    return c;
  }

  [Fact]
  public void SyncSendsFleetAndRepairRowsAndRunsThePortalsCommand() {
    using (var cloud = new Cloud()) using (var c = Signed(cloud)) using (var rig = new Rig(c.Port)) {
      rig.Udp.Client.ReceiveTimeout = 15000;
      rig.Report("rig-1", "矿机一", 1, 4);
      Controller.Wait(() => c.Fleet.Find("rig-1"));
      c.Logs.Add("rig-1", "矿机一", "显卡掉线，已重启", 2, false, true);
      cloud.Queue("{\"id\":\"c1\",\"type\":\"command\",\"device\":\"rig-1\",\"cmd\":{\"cmd\":\"stop_batch\"}}");
      Assert.Equal("stop_batch", J.S(rig.Receive(), "cmd"));
      Assert.True(J.B(cloud.Reply("c1"), "ok"));
      var body = cloud.Body(b => J.List(J.Get(b, "maintenance")).Length == 1);
      Assert.Equal("100001", J.S(body, "account"));
      Assert.Equal("矿机一", J.S(J.Map(J.List(J.Get(body, "fleet")).Single()), "name"));
      Assert.Equal("显卡掉线，已重启", J.S(J.Map(J.List(J.Get(body, "maintenance"))[0]), "message"));
      Assert.True(c.Network.PortalOnline);
    }
  }

  [Fact]
  public void RelayGetsTheRegistrationAndItsPacketsAreRelayCopies() {
    using (var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
    using (var c = Signed(null, ((IPEndPoint)relay.Client.LocalEndPoint).Port)) {
      relay.Client.ReceiveTimeout = 5000;
      var controller = new IPEndPoint(IPAddress.Any, 0);
      var registration = relay.Receive(ref controller);
      Assert.Equal(new byte[] { 34, 146 }, new[] { registration[0], registration[2] });
      Assert.Equal(Network.Registration(100001, c.Settings.RelayHash()), registration);
      var report = Wire.Encode(new Dictionary<string, object> { { "cmd", "broadcast" }, { "pcid", "far" }, { "worker", "远方" }, { "running", 1 } });
      relay.Send(report, report.Length, controller);
      Assert.Equal("relay", Controller.Wait(() => c.Fleet.Find("far")).Route);
    }
  }

  [Fact]
  public void ScreenRequestGivesTheRigsImageAndInputReachesTheRig() {
    using (var cloud = new Cloud()) using (var c = Signed(cloud)) using (var rig = new Rig(c.Port)) {
      rig.Udp.Client.ReceiveTimeout = 15000;
      rig.Report("rig-s", "屏幕", 1, 1);
      Controller.Wait(() => c.Fleet.Find("rig-s"));
      cloud.Queue("{\"id\":\"s1\",\"type\":\"screen\",\"device\":\"rig-s\"}");
      var start = rig.Receive();
      Assert.Equal("screen_start", J.S(start, "cmd"));
      using (var tcp = new TcpClient("127.0.0.1", J.I(start, "port")))
      using (var image = new Bitmap(64, 48)) using (var png = new MemoryStream()) {
        image.Save(png, ImageFormat.Png);
        var stream = tcp.GetStream(); var n = (int)png.Length;
        stream.Write(new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }, 0, 4); stream.Write(png.ToArray(), 0, n);
        Thread.Sleep(500);
        cloud.Queue("{\"id\":\"s2\",\"type\":\"input\",\"device\":\"rig-s\",\"command\":12,\"x\":5,\"y\":6}", "{\"id\":\"s3\",\"type\":\"snapshot\",\"device\":\"rig-s\"}");
        var input = J.Map(J.Read(new StreamReader(stream).ReadLine()));
        Assert.Equal(new[] { 12, 5, 6 }, new[] { J.I(input, "command"), J.I(input, "x"), J.I(input, "y") });
        var snapshot = J.Map(J.Get(cloud.Reply("s3"), "snapshot"));
        Assert.StartsWith("data:image/jpeg;base64,", J.S(snapshot, "image"));
        Assert.Equal(64, J.I(snapshot, "width"));
      }
    }
  }

  [Fact]
  public void BadInputAndClosedSessionAreRefused() {
    using (var cloud = new Cloud()) using (var c = Signed(cloud)) using (var rig = new Rig(c.Port)) {
      rig.Report("rig-e", "出错", 1, 1);
      Controller.Wait(() => c.Fleet.Find("rig-e"));
      cloud.Queue("{\"id\":\"e1\",\"type\":\"screen\",\"device\":\"rig-e\"}", "{\"id\":\"e2\",\"type\":\"input\",\"device\":\"rig-e\",\"command\":30,\"x\":1,\"y\":1}",
        "{\"id\":\"e3\",\"type\":\"close\",\"device\":\"rig-e\"}", "{\"id\":\"e4\",\"type\":\"snapshot\",\"device\":\"rig-e\"}");
      Assert.Equal("远控输入无效", J.S(cloud.Reply("e2"), "error"));
      Assert.Equal("远控会话已关闭", J.S(cloud.Reply("e4"), "error"));
    }
  }

  [Fact]
  public void FailedSyncTakesThePortalOffline() {
    var cloud = new Cloud();
    using (var c = Signed(cloud)) {
      Assert.NotNull(Controller.Wait(() => c.Network.PortalOnline ? "" : null));
      cloud.Dispose();
      Assert.NotNull(Controller.Wait(() => c.Network.PortalOnline ? null : "", 12000));
      Assert.Single(c.Logs.Snapshot(), r => J.S(r, "msg") == "网页群控已登录：100001");
    }
  }
}
