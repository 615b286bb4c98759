using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Bravato.Controller {
/// <summary>
/// A cloud-route rig's OS status, asked of the cloud (setting cloud_url):
/// GET {cloud_url}api/os/status?id={rig id}&amp;account={relay account}, answering JSON {"status": {...}}.
/// </summary>
public sealed class OsSession {
  private readonly Settings settings;
  private readonly Worker worker;
  public OsSession(Settings settings, Worker worker) { this.settings = settings; this.worker = worker; }
  public Dictionary<string, object> Status(CancellationToken cancellation) {
    var uri = new Uri(new Uri(J.S(settings.Snapshot(), "cloud_url")), "api/os/status?id=" + Uri.EscapeDataString(worker.Id) + "&account=" + settings.RelayAccount);
    var request = (HttpWebRequest)WebRequest.Create(uri);
    request.Proxy = null; request.Timeout = 12000; request.ReadWriteTimeout = 12000;
    using (cancellation.Register(request.Abort))
    using (var response = request.GetResponse())
    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
      return J.Map(J.Read(reader.ReadToEnd()));
  }
}
}
