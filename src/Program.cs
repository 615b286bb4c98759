using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Bravato.Controller {
static class Program {
  /// <summary>
  /// bravato-controller.exe [--root DIR] opens the main window on the settings folder DIR;
  /// --self-test OUT and --gui-self-test OUT run the self tests and exit with their code.
  /// </summary>
  [STAThread]
  static int Main(string[] args) {
    var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "bravato-controller");
    if (args.Length == 2 && args[0] == "--self-test") return SelfTests.Run(args[1]);
    if (args.Length == 2 && args[0] == "--gui-self-test") return GuiSelfTest(args[1]);
    if (args.Length == 2 && args[0] == "--root") root = args[1];
    else if (args.Length != 0) { Console.Error.WriteLine("用法：bravato-controller.exe [--root 目录] | --self-test 结果文件 | --gui-self-test 结果文件"); return 2; }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    var settings = new Settings(root);
    // Once users exist, the window opens only after a login; cancelling exits.
    var access = new AccessControl(settings);
    if (access.HasUsers) using (var login = new LoginDialog(access)) if (login.ShowDialog() != DialogResult.OK) return 0;
    var fleet = new Fleet(settings);
    var logs = new LogBook(root);
    using (var network = new Network(settings, fleet, logs, new Catalog(settings, false))) {
      network.Start();
      Application.Run(new MainForm(settings, fleet, logs, network, access));
    }
    fleet.Save();
    return 0;
  }
  /// <summary>A fresh folder whose fleet holds four rigs reported from 127.0.0.1, each from its own port.</summary>
  static int GuiSelfTest(string output) {
    Application.EnableVisualStyles();
    var root = Path.Combine(Path.GetTempPath(), "bravato-controller-gui-" + Guid.NewGuid().ToString("N"));
    var settings = new Settings(root);
    var fleet = new Fleet(settings);
    var logs = new LogBook(root);
    for (var i = 0; i < 4; i++)
      fleet.Receive(new Dictionary<string, object> { { "cmd", "broadcast" }, { "pcid", "demo-" + i }, { "worker", "NVIDIA-0" + (i + 1) }, { "running", 1 }, { "gpu_count", 8 } }, new IPEndPoint(IPAddress.Loopback, 40000 + i), false);
    using (var network = new Network(settings, fleet, logs, new Catalog(settings, false)))
    using (var form = new MainForm(settings, fleet, logs, network))
      return SelfTests.Gui(form, fleet, logs, settings, output);
  }
}
}
