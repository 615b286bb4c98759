using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Bravato.Controller;
using Bravato.Overclock;
using Xunit;

public class OsTests {
  /// <summary>A rig's OS web on 127.0.0.1: status and overclock behind the DALNEZO password header.</summary>
  sealed class OsWebStub : IDisposable {
    readonly HttpListener http = new HttpListener();
    public readonly int Port;
    public string Password = "admin", Pcid = "r1";
    public readonly List<Dictionary<string, object>> Gpus = new List<Dictionary<string, object>>();
    public OsWebStub(int gpus) {
      var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
      for (var i = 0; i < gpus; i++) Gpus.Add(new Dictionary<string, object> { { "index", i }, { "pci", "0000:0" + (i + 1) + ":00.0" }, { "name", "NVIDIA GeForce RTX 3070" }, { "core_offset", 0 } });
      http.Prefixes.Add("http://127.0.0.1:" + Port + "/"); http.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }
    void Serve() {
      while (true) {
        HttpListenerContext c;
        try { c = http.GetContext(); } catch (Exception) { return; }
        object answer = null;
        if (c.Request.Headers["Authorization"] != "DALNEZO " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Password))) c.Response.StatusCode = 401;
        else if (c.Request.HttpMethod == "GET") answer = new Dictionary<string, object> { { "status", new Dictionary<string, object> { { "os", true }, { "pcid", Pcid }, { "gpus", Gpus.ToArray() } } } };
        else {
          var profile = OcProfile.Parse(J.Map(J.Read(new StreamReader(c.Request.InputStream).ReadToEnd())));
          foreach (var gpu in Gpus.Where(g => profile.All || profile.Cards.ContainsKey(J.S(g, "pci"))))
            foreach (var v in profile.Defaults) gpu[v.Key] = gpu[v.Key + "_saved"] = v.Value;
          answer = new Dictionary<string, object> { { "ok", true } };
        }
        var body = Encoding.UTF8.GetBytes(answer == null ? "" : J.Write(answer));
        c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
      }
    }
    public void Dispose() { http.Close(); }
  }

  static readonly Worker rig = new Worker { Id = "r1", Address = "127.0.0.1", Data = new Dictionary<string, object> { { "worker", "Rig-1" }, { "os", true } } };

  /// <summary>What OsWeb.Configure saves once the connect dialog returns OK.</summary>
  static void Connect(Settings settings, int port, string password) {
    settings.Update(d => d["os_web"] = new Dictionary<string, object> { { rig.Id, new Dictionary<string, object> { { "host", OsWeb.Host(rig) }, { "port", port }, { "password_dpapi", Settings.ProtectPassword(password) } } } });
  }

  [Fact]
  public void SavedConnectionReadsTheRigsOsStatus() {
    using (var c = new Controller(false)) using (var os = new OsWebStub(2)) {
      Connect(c.Settings, os.Port, "admin");
      var status = OsWeb.Read(c.Settings, rig);
      Assert.Equal("r1", J.S(status, "pcid"));
      Assert.Equal(2, J.List(J.Get(status, "gpus")).Length);
    }
  }

  [Fact]
  public void CoreOffsetForAllCardsIsSentAndShowsAsThePlanAfterRefresh() {
    using (var c = new Controller(false)) using (var os = new OsWebStub(2)) using (var editor = new HiveOcEditor()) {
      Connect(c.Settings, os.Port, "admin");
      editor.EnableModes(1);
      editor.SetCards(MainForm.OsCards(rig, OsWeb.Read(c.Settings, rig)));
      Dictionary<string, Dictionary<string, object>> sent = null;
      editor.Submit = commands => { sent = commands; foreach (var item in commands) MainForm.SendOc(c.Settings, rig, item.Value); };
      using (var dialog = editor.CreateSettingsDialog()) { dialog.SetValue("core_offset", "100"); editor.ApplyDialog(dialog); }
      editor.LoadProfile(sent["r1"]);
      Assert.All(editor.Cards, card => Assert.Equal("+100", OcVisual.Plan(card, "core_offset")));
      editor.SetCards(MainForm.OsCards(rig, OsWeb.Read(c.Settings, rig)));
      Assert.All(editor.Cards, card => { Assert.Equal(100, J.I(card.Info, "core_offset")); Assert.Equal("+100", OcVisual.Plan(card, "core_offset")); });
    }
  }

  [Fact]
  public void OsWebRefusesMissingPasswordBadAddressWrongPasswordAndAnotherRig() {
    using (var c = new Controller(false)) using (var os = new OsWebStub(1)) {
      Assert.Equal("请点击“连接 OS”填写矿机网页密码", Assert.Throws<InvalidOperationException>(() => OsWeb.Read(c.Settings, rig)).Message);
      Assert.Throws<ArgumentException>(() => OsWeb.Address(rig, 0));
      Assert.Throws<ArgumentException>(() => OsWeb.OpenPage(null, c.Settings, new Worker { Id = "r9" }));
      Connect(c.Settings, os.Port, "wrong");
      Assert.Equal("矿机网页密码不正确，请重新连接 OS", Assert.Throws<IOException>(() => OsWeb.Read(c.Settings, rig)).Message);
      Connect(c.Settings, os.Port, "admin"); os.Pcid = "r2";
      Assert.Equal("矿机身份与群控记录不一致，请检查 IP 地址", Assert.Throws<IOException>(() => OsWeb.Read(c.Settings, rig)).Message);
    }
  }

  [Fact]
  public void DuplicateCardsAreRefusedAndKeepTheShownCards() {
    using (var editor = new HiveOcEditor()) {
      var card = new OcCard { WorkerId = "r1", Pci = "0000:01:00.0", Name = "NVIDIA GeForce RTX 3070" };
      editor.SetCards(new[] { card });
      Assert.Throws<ArgumentException>(() => editor.SetCards(new[] { card, card.Copy() }));
      Assert.Single(editor.Cards);
    }
  }
}
