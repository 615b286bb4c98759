using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bravato.Controller;
using Xunit;

public class StartTests {
  static int Start(params string[] args) { return (int)typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args }); }

  [Fact]
  public void SelfTestSwitchPassesEveryCheck() {
    var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "self.txt");
    Assert.Equal(0, Start("--self-test", output));
    var lines = File.ReadAllLines(output);
    Assert.Contains("PASS recovery does not append another login row", lines);
    Assert.All(lines, l => Assert.StartsWith("PASS ", l));
  }

  [Fact]
  public void GuiSelfTestSwitchPassesEveryCheck() {
    var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
    Assert.Equal(0, Start("--gui-self-test", output));
    var lines = File.ReadAllLines(output);
    Assert.Contains("PASS dialog resource frmStartMiner", lines);
    Assert.All(lines, l => Assert.StartsWith("PASS ", l));
  }

  [Fact]
  public void UnknownSwitchIsRefused() { Assert.Equal(2, Start("--verbose")); }
}

public class NetworkTests {
  [Fact]
  public void ReportOverUdpShowsRigInFleet() {
    using (var c = new Controller())
    using (var rig = new Rig(c.Port)) {
      rig.Report("rig-1", "矿机一", 1, 6);
      var w = Controller.Wait(() => c.Fleet.Find("rig-1"));
      Assert.Equal("矿机一", w.Name);
      Assert.Equal(6, J.I(w.Data, "gpu_count"));
      Assert.True(w.Online(DateTime.UtcNow, 60));
      Assert.Contains(c.Logs.Snapshot(), r => J.S(r, "msg") == "监听 UDP " + c.Port);
    }
  }

  [Fact]
  public void ClockRequestIsAnsweredAndBadNonceIgnored() {
    using (var c = new Controller())
    using (var rig = new Rig(c.Port)) {
      rig.Send(new Dictionary<string, object> { { "cmd", "clock" }, { "os", true }, { "pcid", "linux" }, { "clock_nonce", "zz" } });
      var nonce = Guid.NewGuid().ToString("N");
      rig.Send(new Dictionary<string, object> { { "cmd", "clock" }, { "os", true }, { "pcid", "linux" }, { "clock_nonce", nonce } });
      var reply = rig.Receive();
      Assert.Equal(nonce, J.S(reply, "clock_nonce"));
      Assert.InRange(long.Parse(J.S(reply, "utc_ms")), DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
  }

  [Fact]
  public void StopIsPendingUntilTheRigsLogConfirmsIt() {
    using (var c = new Controller())
    using (var rig = new Rig(c.Port)) {
      rig.Report("rig-2", "矿机二", 1, 4);
      var w = Controller.Wait(() => c.Fleet.Find("rig-2"));
      c.Network.Send(w, new Dictionary<string, object> { { "cmd", "stop_batch" } });
      Assert.Equal("stop_batch", J.S(rig.Receive(), "cmd"));
      Assert.Equal("已发送，等待回报", c.Fleet.Find("rig-2").Delivery);
      rig.Log("rig-2", "停止挖矿");
      Assert.NotNull(Controller.Wait(() => c.Fleet.Find("rig-2").Delivery == "已回报停止" ? "" : null));
      Assert.Contains(c.Logs.Snapshot(), r => J.S(r, "msg") == "停止挖矿" && J.S(r, "worker") == "矿机二");
    }
  }

  [Fact]
  public void LogFromAnotherRigsIdentityIsDropped() {
    using (var c = new Controller())
    using (var rig = new Rig(c.Port)) {
      c.Fleet.Receive(new Dictionary<string, object> { { "cmd", "broadcast" }, { "pcid", "far" } }, new System.Net.IPEndPoint(System.Net.IPAddress.Parse("192.0.2.7"), 5000), false);
      rig.Log("far", "停止挖矿");
      rig.Report("near", "近", 1, 1);
      Controller.Wait(() => c.Fleet.Find("near"));
      System.Threading.Thread.Sleep(200);
      Assert.DoesNotContain(c.Logs.Snapshot(), r => J.S(r, "msg") == "停止挖矿");
    }
  }
}
