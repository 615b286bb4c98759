using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Overclock;
using Bravato.Ui;

namespace Bravato.Controller {
/// <summary>The OS menu: OS web connection, OS details and overclock, the rig's OS page.</summary>
public sealed partial class MainForm {
  private Worker[] OsTargets() { return Targets().Where(w => J.B(w.Data, "os")).ToArray(); }
  private void OsPage() {
    var rig = OsTargets().FirstOrDefault();
    if (rig == null) throw new InvalidOperationException("请先勾选 OS 矿机");
    OsWeb.OpenPage(this, settings, rig);
  }
  /// <summary>A window with the overclock editor for the checked OS rigs; with no rig checked, a demo preview.</summary>
  private void OsDetails() {
    var checkedRigs = Grid.Targets().Select(fleet.Find).Where(w => w != null).ToArray();
    var rigs = checkedRigs.Where(w => J.B(w.Data, "os")).ToArray();
    if (rigs.Length == 0 && checkedRigs.Length > 0) throw new InvalidOperationException("请先勾选 OS 矿机");
    var editor = new HiveOcEditor { Dock = DockStyle.Fill };
    var form = new LightForm { Text = "OS 明细 / 超频", Font = editor.Font, ClientSize = editor.Size, StartPosition = FormStartPosition.CenterParent };
    form.Controls.Add(editor);
    editor.EnableClose(form.Close);
    if (rigs.Length == 0) { editor.Preview = true; editor.SetCards(OcVisual.DemoCards()); }
    else {
      editor.EnableModes(rigs.Length);
      editor.Reload = () => OsReload(editor, rigs, true, null);
      editor.Submit = commands => OsApply(editor, rigs, commands);
      form.Shown += (s, e) => editor.Reload();
    }
    form.Show(this);
  }
  /// <summary>Reads every rig's OS status off the UI thread and shows the GPUs of those that answered.</summary>
  private async void OsReload(HiveOcEditor editor, Worker[] rigs, bool clear, string done) {
    if (clear) editor.ClearDeviceResults();
    editor.Busy(true);
    var watch = Stopwatch.StartNew(); int completed = 0; var cards = new List<OcCard>(); var errors = new List<string>();
    editor.RefreshProgress(0, rigs.Length, 0, 0, true);
    var reads = rigs.Select(r => Task.Run(() => OsWeb.Read(settings, r))).ToArray();
    for (var i = 0; i < rigs.Length; i++) {
      try { cards.AddRange(OsCards(rigs[i], await reads[i])); }
      catch (Exception ex) { errors.Add(rigs[i].Name + "：" + UserText.Error(ex)); editor.SetDeviceResult(rigs[i].Id, UserText.Error(ex)); }
      if (editor.IsDisposed) return;
      editor.RefreshProgress(++completed, rigs.Length, errors.Count, (int)watch.Elapsed.TotalSeconds, true);
    }
    editor.Busy(false);
    try { editor.SetCards(cards); } catch (Exception ex) { errors.Add(UserText.Error(ex)); }
    editor.RefreshProgress(completed, rigs.Length, errors.Count, (int)watch.Elapsed.TotalSeconds, false);
    if (errors.Count > 0) editor.Status(string.Join("；", errors)); else if (done != null) editor.Status(done);
  }
  /// <summary>Sends each rig its command over its OS web connection, then reads them again.</summary>
  private async void OsApply(HiveOcEditor editor, Worker[] rigs, Dictionary<string, Dictionary<string, object>> commands) {
    editor.ClearDeviceResults(); editor.Busy(true);
    var watch = Stopwatch.StartNew(); int completed = 0, failed = 0;
    editor.ApplyProgress(0, commands.Count, 0, "");
    foreach (var item in commands) {
      var rig = rigs.First(r => r.Id == item.Key); string result;
      try { await Task.Run(() => SendOc(settings, rig, item.Value)); result = "超频已下发"; }
      catch (Exception ex) { result = UserText.Error(ex); failed++; }
      if (editor.IsDisposed) return;
      editor.SetDeviceResult(rig.Id, result);
      editor.ApplyProgress(++completed, commands.Count, (int)watch.Elapsed.TotalSeconds, rig.Name + "：" + result);
    }
    OsReload(editor, rigs, false, "超频设置完成：成功 " + (completed - failed) + " 台，失败 " + failed + " 台");
  }
  /// <summary>The GPUs of a rig's OS status (its "gpus" list) as cards.</summary>
  public static OcCard[] OsCards(Worker rig, Dictionary<string, object> status) {
    return J.List(J.Get(status, "gpus")).Select(J.Map).Select(g => new OcCard { WorkerId = rig.Id, WorkerName = rig.Name, Index = J.I(g, "index"), Pci = J.S(g, "pci"), Name = J.S(g, "name"), Info = g }).ToArray();
  }
  /// <summary>POSTs the overclock command to the rig's OS web (api/oc) with the saved password.</summary>
  public static void SendOc(Settings settings, Worker rig, Dictionary<string, object> command) {
    var connection = OsWeb.Connection(settings, rig);
    var request = (HttpWebRequest)WebRequest.Create(new Uri(OsWeb.Address(rig, J.I(connection, "port", 9999)), "api/oc"));
    request.Method = "POST"; request.Proxy = null; request.Timeout = 12000; request.ContentType = "application/json";
    request.Headers["Authorization"] = "DALNEZO " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Secrets.Read(J.S(connection, "password_dpapi"))));
    var body = Encoding.UTF8.GetBytes(J.Write(command));
    using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
    using (request.GetResponse()) { }
  }
}
}
