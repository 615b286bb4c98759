using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Controller;
using Xunit;

/// <summary>Plain files over HTTP on a free port of this machine, as the update address serves them.</summary>
sealed class UpdateServer : IDisposable {
  readonly HttpListener http = new HttpListener();
  public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
  public readonly string Url;
  public UpdateServer() {
    var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
    Url = "http://127.0.0.1:" + port + "/"; http.Prefixes.Add(Url); http.Start();
    Task.Run(() => { for (;;) { HttpListenerContext c; try { c = http.GetContext(); } catch { return; } try { Serve(c); } catch { } } });
  }
  void Serve(HttpListenerContext c) {
    byte[] data;
    if (!Files.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out data)) { c.Response.StatusCode = 404; c.Response.Close(); return; }
    c.Response.ContentLength64 = data.Length; c.Response.OutputStream.Write(data, 0, data.Length); c.Response.Close();
  }
  public Dictionary<string, object> Add(string url, byte[] data, params string[] fields) {
    Files[url] = data;
    var e = new Dictionary<string, object> { { "url", url }, { "sha256", Hex(SHA256.Create().ComputeHash(data)) }, { "hash", Hex(MD5.Create().ComputeHash(data)) } };
    for (var i = 0; i < fields.Length; i += 2) e[fields[i]] = fields[i + 1];
    return e;
  }
  public void List(string name, params Dictionary<string, object>[] entries) { Files[name + ".json"] = Encoding.UTF8.GetBytes(J.Write(entries)); }
  static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }
  public static byte[] Zip(string member) {
    var m = new MemoryStream();
    using (var z = new ZipArchive(m, ZipArchiveMode.Create, true)) using (var w = new StreamWriter(z.CreateEntry(member).Open())) w.Write("placeholder");
    return m.ToArray();
  }
  public void Dispose() { http.Close(); }
}

public class UpgradeTests {
  static Dictionary<string, object> ControllerEntry(UpdateServer s, string ver, byte[] zip) =>
    s.Add("files/c-" + ver + ".zip", zip, "ver", ver, "product", "bravato-controller", "exe", "bravato-controller.exe", "ext", "zip");
  static Packages Use(Controller c, UpdateServer s) { c.Settings.Update(x => x["update_url"] = s.Url); return new Packages(c.Settings); }

  [Fact]
  public void ClientPackageIsListedStagedAndSentToCheckedRig() {
    using (var c = new Controller()) using (var s = new UpdateServer()) using (var rig = new Rig(c.Port)) {
      var entry = s.Add("files/client.zip", UpdateServer.Zip("miner-client.exe"), "ver", "4.7.0");
      entry["log"] = new[] { "修复重连" };
      s.List("client-windows", entry);
      var packages = Use(c, s);
      var listed = packages.List("client", false, CancellationToken.None).Single();
      Assert.Equal("修复重连", J.List(J.Get(listed, "log")).Single());
      long got = 0, total = 0;
      var staged = packages.Stage("client", listed, CancellationToken.None, (n, t) => { got = n; total = t; });
      Assert.True(File.Exists(staged) && got == total && total == new FileInfo(staged).Length);
      rig.Report("rig-1", "矿机一", 1, 2);
      var worker = Controller.Wait(() => c.Fleet.Find("rig-1"));
      c.Network.Send(worker, packages.Command("client", listed));
      var command = rig.Receive();
      Assert.Equal("upgrade_client", J.S(command, "cmd"));
      Assert.Equal(s.Url + "files/client.zip", J.S(command, "url"));
      Assert.Equal(Fleet.Pending, c.Fleet.Find("rig-1").Delivery);
      Assert.Equal("install_driver", J.S(packages.Command("driver", listed), "cmd"));
    }
  }

  [Fact]
  public void ControllerPackageIsStagedAndWaitsUnpacked() {
    using (var c = new Controller(false)) using (var s = new UpdateServer()) {
      s.List("server-windows", ControllerEntry(s, "5.1.0", UpdateServer.Zip("bravato-controller.exe")));
      var packages = Use(c, s);
      var entry = packages.List("server", false, CancellationToken.None).Single(PackageDialog.IsControllerPackage);
      var folder = SelfUpdate.Prepare(packages.Stage("server", entry, CancellationToken.None, (n, t) => { }), c.Root, "5.1.0");
      Assert.True(File.Exists(Path.Combine(folder, "bravato-controller.exe")));
    }
  }

  [Fact]
  public void LogOnlyViewShowsTheLogOfTheFirstEntry() {
    using (var c = new Controller(false)) using (var s = new UpdateServer()) {
      var entry = ControllerEntry(s, "5.0.11", UpdateServer.Zip("bravato-controller.exe"));
      entry["log"] = new[] { "第一行", "第二行" };
      s.List("server-windows", entry);
      Use(c, s);
      using (var dialog = new PackageDialog(c.Settings, "server", false, true)) {
        dialog.Show();
        var log = dialog.View.Get<TextBox>("mmoLog");
        for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end && !log.Text.Contains("第二行"); Thread.Sleep(20)) Application.DoEvents();
        Assert.Equal("第一行" + Environment.NewLine + "第二行", log.Text);
        Assert.True(dialog.View.Get<Button>("btnOK").Enabled);
      }
    }
  }

  [Fact]
  public void ControllerAtOrBelowCurrentAndBadHashAreRefused() {
    var entry = new Dictionary<string, object> { { "product", "bravato-controller" }, { "exe", "bravato-controller.exe" }, { "ext", "zip" },
      { "sha256", new string('a', 64) }, { "hash", new string('b', 32) }, { "ver", "5.1" } };
    Assert.True(PackageDialog.IsControllerPackage(entry));
    Assert.True(Packages.ControllerVersion("5.0.11") >= Packages.ControllerVersion("5.0.11.0"));
    Assert.Equal(new Version(0, 0, 0, 0), Packages.ControllerVersion("新版"));
    entry["ver"] = "4.9"; Assert.False(PackageDialog.IsControllerPackage(entry));
    entry["ver"] = "5.1"; entry["hash"] = "xyz"; Assert.False(PackageDialog.IsControllerPackage(entry));
  }

  [Fact]
  public void TamperedOrCancelledDownloadAndZipWithoutProgramAreRefused() {
    using (var c = new Controller(false)) using (var s = new UpdateServer()) {
      var packages = Use(c, s);
      var entry = s.Add("files/driver.run", new byte[40000], "ver", "551.86");
      s.Files["files/driver.run"][7] = 1;
      var error = Assert.Throws<InvalidDataException>(() => packages.Stage("driver", entry, CancellationToken.None, (n, t) => { }));
      Assert.Contains("SHA256", error.Message);
      Assert.Empty(Directory.GetFiles(Path.Combine(c.Root, "downloads")));
      var cancel = new CancellationTokenSource();
      Assert.ThrowsAny<OperationCanceledException>(() => packages.Stage("driver", entry, cancel.Token, (n, t) => cancel.Cancel()));
      var zip = Path.Combine(c.Root, "other.zip");
      File.WriteAllBytes(zip, UpdateServer.Zip("readme.txt"));
      Assert.Throws<InvalidDataException>(() => SelfUpdate.Prepare(zip, c.Root, "5.1.0"));
      Assert.False(Directory.Exists(Path.Combine(c.Root, "update", "5.1.0.0")));
    }
  }
}
