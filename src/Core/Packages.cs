using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Bravato.Controller {
/// <summary>
/// The packages on the update address (setting update_url): one list per kind and system,
/// {update_url}{kind}-{windows|linux}.json, each entry's url relative to update_url.
/// </summary>
public sealed class Packages {
  private readonly Settings settings;
  public Packages(Settings settings) { this.settings = settings; }
  private Uri Address(string relative) { return new Uri(new Uri(J.S(settings.Snapshot(), "update_url")), relative); }

  public List<Dictionary<string, object>> List(string kind, bool linux, CancellationToken token) {
    var text = "";
    Download(Address(kind + "-" + (linux ? "linux" : "windows") + ".json"), token, (s, length) => { using (var r = new StreamReader(s, Encoding.UTF8)) text = r.ReadToEnd(); });
    return J.List(J.Read(text)).Select(J.Map).ToList();
  }

  /// <summary>Downloads the entry's file into the settings folder and checks its sha256; returns the file.</summary>
  public string Stage(string kind, Dictionary<string, object> entry, CancellationToken token, Action<long, long> progress) {
    var uri = Address(J.S(entry, "url"));
    var folder = Path.Combine(settings.Root, "downloads");
    Directory.CreateDirectory(folder);
    var file = Path.Combine(folder, Path.GetFileName(uri.LocalPath));
    try {
      using (var sha = SHA256.Create()) {
        Download(uri, token, (s, total) => {
          using (var output = File.Create(file)) {
            var buffer = new byte[8192]; int n; long received = 0;
            while ((n = s.Read(buffer, 0, buffer.Length)) > 0) {
              token.ThrowIfCancellationRequested();
              output.Write(buffer, 0, n); sha.TransformBlock(buffer, 0, n, null, 0);
              received += n; progress?.Invoke(received, total);
            }
            sha.TransformFinalBlock(buffer, 0, 0);
          }
        });
        var actual = string.Concat(sha.Hash.Select(b => b.ToString("x2")));
        if (!actual.Equals(J.S(entry, "sha256"), StringComparison.OrdinalIgnoreCase))
          throw new InvalidDataException("安装包校验失败：SHA256 与版本列表不一致，已删除下载的文件。");
      }
      return file;
    } catch {
      File.Delete(file);
      throw;
    }
  }

  private static void Download(Uri uri, CancellationToken token, Action<Stream, long> read) {
    token.ThrowIfCancellationRequested();
    var request = (HttpWebRequest)WebRequest.Create(uri);
    request.Proxy = null; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
    using (token.Register(request.Abort)) {
      try {
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var stream = response.GetResponseStream()) {
          read(stream, response.ContentLength);
        }
      } catch (Exception) when (token.IsCancellationRequested) {
        token.ThrowIfCancellationRequested();
        throw;
      }
    }
  }

  /// <summary>The command a rig gets for a staged client or driver package.</summary>
  public Dictionary<string, object> Command(string kind, Dictionary<string, object> entry) {
    return new Dictionary<string, object> {
      { "cmd", kind == "driver" ? "install_driver" : "upgrade_client" },
      { "url", Address(J.S(entry, "url")).AbsoluteUri }, { "sha256", J.S(entry, "sha256") }, { "ver", J.S(entry, "ver") }
    };
  }

  /// <summary>A valid "hash" field: 32 hex digits.</summary>
  public static bool Hash(string hash) { return hash != null && hash.Length == 32 && hash.All(Uri.IsHexDigit); }

  /// <summary>The version with missing parts as 0; 0.0.0.0 when it does not parse.</summary>
  public static Version ControllerVersion(string text) {
    Version v;
    if (!Version.TryParse(text ?? "", out v)) return new Version(0, 0, 0, 0);
    return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
  }
}

public static class SelfUpdate {
  /// <summary>Unpacks a staged controller zip to {root}/update/{ver}/ and returns that folder.</summary>
  public static string Prepare(string stagedZip, string settingsRoot, string ver) {
    var target = Path.Combine(settingsRoot, "update", Packages.ControllerVersion(ver).ToString());
    var temp = target + ".tmp";
    if (Directory.Exists(temp)) Directory.Delete(temp, true);
    ZipFile.ExtractToDirectory(stagedZip, temp);
    if (!File.Exists(Path.Combine(temp, "bravato-controller.exe"))) {
      Directory.Delete(temp, true);
      throw new InvalidDataException("升级包中没有 bravato-controller.exe，无法升级群控。");
    }
    if (Directory.Exists(target)) Directory.Delete(target, true);
    Directory.Move(temp, target);
    return target;
  }
}
}
