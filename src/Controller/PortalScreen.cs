using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Bravato.Controller {
internal sealed class PortalScreen : IDisposable {
  private readonly object gate = new object();
  private readonly Network network;
  private readonly Worker worker;
  private readonly System.Threading.Timer timer;
  private readonly RemoteSession session;
  private readonly HashSet<int> held = new HashSet<int>();
  private volatile bool closed;
  private byte[] jpeg;
  private int width, height;
  private string error = "正在等待矿机画面";
  public readonly string ID = Guid.NewGuid().ToString("N");
  private DateTime touched = DateTime.UtcNow;
  public string Device { get { return worker.Id; } }
  public bool Closed { get { return closed; } }
  public PortalScreen(Network n, Worker w, Settings settings, Func<Dictionary<string, object>, bool> dispatch) {
    network = n; worker = w;
    // Every 5 seconds the session closes itself if neither Snapshot nor Input has touched it for
    // 45 seconds.
    timer = new System.Threading.Timer(_ => { if ((DateTime.UtcNow - touched).TotalSeconds > 45) Dispose(); }, null, 5000, 5000);
    session = new RemoteSession(settings, w, n, dispatch, 0);
    session.Frame = Frame; session.Failed = s => { lock (gate) { error = s; jpeg = null; } };
    session.Start();
  }
  private void Frame(Bitmap image) {
    using (image) {
      if (closed) return;
      var w = Math.Min(1400, image.Width);
      // The height is scaled in long arithmetic to avoid overflow and kept at least 1; for
      // example, 1920×1080 becomes 1400×787.
      var h = Math.Max(1, (int)((long)image.Height * w / image.Width));
      using (var copy = new Bitmap(image, w, h))
      using (var stream = new MemoryStream()) {
        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
        using (var parameters = new EncoderParameters(1)) {
          parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 55L);
          copy.Save(stream, encoder, parameters);
        }
        // Frames still over 350 KB after encoding are dropped and the previous image is kept.
        if (stream.Length > 350 * 1024) return;
        // The reported size is the source size, not the scaled one, presumably so input
        // coordinates map to the real screen.
        lock (gate) { width = image.Width; height = image.Height; jpeg = stream.ToArray(); error = ""; }
      }
    }
  }
  public Dictionary<string, object> Snapshot() {
    lock (gate) { touched = DateTime.UtcNow; if (closed) throw new IOException("远控会话已关闭");
      return new Dictionary<string, object> { { "session", ID }, { "width", width }, { "height", height }, { "message", error }, { "image", jpeg == null ? "" : "data:image/jpeg;base64," + Convert.ToBase64String(jpeg) } }; }
  }
  public void Input(int command, int x, int y) {
    lock (gate) {
      if (closed) throw new IOException("远控会话已关闭");
      touched = DateTime.UtcNow;
      if (command < 11 || command > 20 || x < 0 || y < 0 || x > 65535 || y > 65535) throw new IOException("远控输入无效");
      if (!session.Connected) throw new IOException("画面尚未连接");
      // Commands 18 and 19 track held buttons so Dispose can release any still pressed.
      if (command == 18) held.Add(x);
      if (command == 19) held.Remove(x);
      session.Input(command, x, y);
    }
  }
  public void Dispose() {
    lock (gate) {
      if (closed) return;
      // Input is called before closed is set, because Input refuses once closed; the lock is
      // reentrant on the same thread.
      foreach (var button in held.ToArray()) { try { Input(19, button, 0); } catch { } }
      closed = true; timer.Dispose(); session.Dispose();
    }
  }
}
}
