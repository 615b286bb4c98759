using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Bravato.Controller;
using Xunit;

public class RigTests {
  static Dictionary<string, object> Report(string id, string name, int gpus) { return new Dictionary<string, object> { { "cmd", "broadcast" }, { "pcid", id }, { "worker", name }, { "running", 1 }, { "gpu_count", gpus } }; }

  [Fact]
  public void GroupAndNoteSurviveRestartAndRemovedRigStaysGone() {
    using (var c = new Controller(false)) {
      var at = new IPEndPoint(IPAddress.Loopback, 4000);
      c.Fleet.Receive(Report("a", "A", 2), at, false); c.Fleet.Receive(Report("b", "B", 2), at, false);
      c.Fleet.Metadata(new[] { "a" }, "group", "东区"); c.Fleet.Metadata(new[] { "a" }, "note", "三号架"); c.Fleet.Save();
      c.Fleet.Remove(new[] { "b" });
      var restarted = new Fleet(c.Settings);
      Assert.Equal("东区", restarted.Find("a").Group); Assert.Equal("三号架", restarted.Find("a").Note);
      Assert.Null(restarted.Find("b"));
      restarted.Receive(Report("b", "B", 2), at, false);
      Assert.NotNull(restarted.Find("b"));
    }
  }

  [Fact]
  public void LogListFoldsRepeatsHidesDiagnosticsAndClearsReadRows() {
    using (var c = new Controller(false)) {
      c.Logs.Add("", "群控", "监听 UDP 9169", 2, false, false);
      c.Logs.Add("r", "矿机", "停止挖矿", 2, false, false); c.Logs.Add("r", "矿机", "停止挖矿", 2, false, false);
      c.Logs.Add("r", "矿机", "自检", 2, true, false);
      var shown = LogPresentation.Compact(c.Logs.Snapshot());
      Assert.Single(shown);
      Assert.Equal("（重复 2 次）停止挖矿", LogPresentation.Message(shown[0]));
      Assert.Contains("共 2 次", LogPresentation.Details(shown[0]));
      c.Logs.ReadAll(); c.Logs.Add("r", "矿机", "新日志", 2, false, false);
      c.Logs.Clear(row => J.B(row, "read"));
      Assert.Equal(new[] { "新日志" }, c.Logs.Snapshot().Select(r => J.S(r, "msg")));
    }
  }

  [Fact]
  public void ExportWritesShownRowsWithFormulasNeutralized() {
    using (var c = new Controller(false))
    using (var form = new MainForm(c.Settings, c.Fleet, c.Logs, c.Network)) {
      c.Fleet.Receive(Report("a", "=HYPERLINK(1)", 2), new IPEndPoint(IPAddress.Loopback, 4000), false);
      c.Fleet.Receive(Report("b", "B", 3), new IPEndPoint(IPAddress.Loopback, 4001), false);
      form.RefreshFleet(); form.Grid.Filters[6] = "2"; form.RefreshFleet();
      var file = Path.Combine(c.Root, "out.csv");
      Export.Write(file, form.ExportRows(true));
      var lines = File.ReadAllLines(file);
      Assert.Equal(2, lines.Length);
      Assert.StartsWith("\"'=HYPERLINK(1)\",", lines[1]);
      Assert.Equal(3, form.ExportRows(false).Count());
    }
  }

  [Fact]
  public void SettingsRefuseBadPortAndLoginAndNetworkMovesToNewPort() {
    using (var c = new Controller()) {
      Assert.Throws<ArgumentException>(() => c.Settings.Update(x => x["listen_port"] = 70000));
      Assert.Equal(c.Port, J.I(c.Settings.Snapshot(), "listen_port"));
      Assert.False(Settings.ValidLogin("12345"));
      var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
      c.Settings.Update(x => { x["listen_port"] = port; x["password_dpapi"] = Settings.ProtectPassword("plain-secret"); });
      c.Network.Start();
      Assert.DoesNotContain("plain-secret", File.ReadAllText(c.Settings.FileName));
      using (var rig = new Rig(port)) {
        rig.Report("moved", "M", 1, 1);
        Assert.NotNull(Controller.Wait(() => c.Fleet.Find("moved")));
      }
    }
  }
}
