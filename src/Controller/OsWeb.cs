/*
 * Stores a per-worker host, port and DPAPI-protected password for a miner's local OS web page,
 * then uses them to fetch its status over HTTP or open the page in a browser. Configure takes one
 * password and port from a dialog and writes an entry under "os_web" for each selected non-cloud
 * worker. Read decrypts that entry, builds the status URI and passes it to ReadStatus. Cloud
 * workers skip all of this and go through OsSession or a hosted page instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Bravato.Controller {
public static class OsWeb {
    /// <summary>
    /// Relay workers take their IP from "ip" in their data; others use Address. Text that does not
    /// parse as an IP address, such as a host name, yields "", which makes Address below throw.
    /// </summary>
    public static string Host(Worker w) {
        string raw = w.Route == "relay" ? J.S(w.Data, "ip", "") : w.Address;
        IPAddress address;
        return IPAddress.TryParse(raw, out address) ? address.ToString() : "";
    }
    public static Dictionary<string, object> Connection(Settings s, Worker w) {
        if (w.Route == "cloud") {
            // The fixed non-empty password_dpapi means a cloud worker passes a non-empty password
            // check.
            return new Dictionary<string, object>{{"cloud", true}, {"password_dpapi", "cloud-session"}};
        }
        Dictionary<string, object> os = J.Map(J.Get(J.Map(J.Get(s.Snapshot(), "os_web")), w.Id));
        // If the saved host differs from the worker's current IP, an empty map is returned. Read
        // then asks for a password again, and OpenPage falls back to port 9999.
        if (J.S(os, "host", "") != Host(w)) {
            return new Dictionary<string, object>();
        }
        return os;
    }
    public static Uri Address(Worker w, int port) {
        string host = Host(w);
        if (host == "" || port < 1 || port > 65535) {
            throw new ArgumentException("缺少可访问的矿机 IP 或端口，请通过局域网 / VPN 连接矿机");
        }
        return new UriBuilder("http", host, port).Uri;
    }
    public static bool Configure(IWin32Window owner, Settings settings, Worker[] workers) {
        // Cloud workers are dropped; if none remain, there is nothing to configure and this counts
        // as success.
        workers = Array.FindAll(workers, delegate(Worker w) { return w.Route != "cloud"; });
        if (workers.Length == 0) {
            return true;
        }
        // The dialog is prefilled only from the first worker's saved connection.
        using (OsConnectionDialog dialog = new OsConnectionDialog(workers, Connection(settings, workers[0]))) {
            if (dialog.ShowDialog(owner) != DialogResult.OK) {
                return false;
            }
            // The password is encrypted once with CurrentUser scope, so only the same Windows user
            // can decrypt it. All selected workers share this one ciphertext.
            string secret = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(dialog.Password), null, DataProtectionScope.CurrentUser));
            settings.Update(delegate(Dictionary<string, object> d) {
                Dictionary<string, object> connections = J.Map(J.Get(d, "os_web"));
                foreach (Worker w in workers) {
                    // The returned URI is unused; the call throws on a missing IP or bad port
                    // before this worker's entry is written.
                    Address(w, dialog.Port);
                    // This replaces any existing entry for the same worker id and leaves other
                    // workers' entries as they are.
                    connections[w.Id] = new Dictionary<string, object>{
                        {"host", Host(w)}, {"port", dialog.Port}, {"password_dpapi", secret}
                    };
                }
                d["os_web"] = connections;
            });
            return true;
        }
    }
    public static Dictionary<string, object> Read(Settings settings, Worker worker,
                                                 CancellationToken cancellation = default(CancellationToken)) {
        cancellation.ThrowIfCancellationRequested();
        if (worker.Route == "cloud") {
            return J.Map(J.Get(new OsSession(settings, worker).Status(cancellation), "status"));
        }
        Dictionary<string, object> connection = Connection(settings, worker);
        if (J.S(connection, "password_dpapi", "") == "") {
            throw new InvalidOperationException("请点击“连接 OS”填写矿机网页密码");
        }
        string password = Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(J.S(connection, "password_dpapi", "")), null, DataProtectionScope.CurrentUser));
        Uri uri = new Uri(Address(worker, J.I(connection, "port", 9999)), "api/status?logs=0");
        return ReadStatus(uri, password, worker.Id, cancellation);
    }
    public static Dictionary<string, object> ReadStatus(Uri uri, string password, string identity,
                                                        CancellationToken cancellation = default(CancellationToken)) {
        cancellation.ThrowIfCancellationRequested();
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        // With redirects off, a 3xx comes back as a response and is rejected by the OK check
        // below.
        request.Method = "GET"; request.Proxy = null; request.AllowAutoRedirect = false;
        request.Timeout = 12000; request.ReadWriteTimeout = 12000;
        // The password is only Base64-encoded under the DALNEZO scheme, not encrypted.
        request.Headers["Authorization"] = "DALNEZO " + Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
        // Cancelling aborts the request, which unblocks GetResponse or Read. Disposing the
        // registration detaches Abort once the call ends.
        using (CancellationTokenRegistration registration = cancellation.Register(request.Abort)) {
            try {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    if (response.StatusCode != HttpStatusCode.OK) {
                        throw new IOException("OS 网页返回 " + (int)response.StatusCode);
                    }
                    using (Stream stream = response.GetResponseStream()) {
                    using (MemoryStream destination = new MemoryStream()) {
                        byte[] buffer = new byte[8192];
                        int n;
                        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) {
                            // The 4 MiB cap is checked before each write: with 4194300 bytes held,
                            // another 8192-byte chunk throws.
                            if (destination.Length + n > 4194304L) {
                                throw new IOException("OS 状态响应过大");
                            }
                            destination.Write(buffer, 0, n);
                        }
                        Dictionary<string, object> root = J.Map(J.Read(Encoding.UTF8.GetString(destination.ToArray())));
                        Dictionary<string, object> status = J.Map(J.Get(root, "status"));
                        // The reply must report os as true and a pcid equal to the worker id, so
                        // another device answering at the same IP is rejected.
                        if (!J.B(status, "os", false) || J.S(status, "pcid", "") != identity) {
                            throw new IOException("矿机身份与群控记录不一致，请检查 IP 地址");
                        }
                        return status;
                    }
                    }
                }
            } catch (WebException exception) {
                // An abort caused by cancellation surfaces as a WebException, so it is rethrown as
                // a cancellation first.
                cancellation.ThrowIfCancellationRequested();
                HttpWebResponse denied = exception.Response as HttpWebResponse;
                // With no response, such as on a timeout or refused connection, the code is 0 and
                // the generic error below is raised with the original exception attached.
                HttpStatusCode code = denied == null ? 0 : denied.StatusCode;
                if (denied != null) {
                    denied.Dispose();
                }
                if (code == HttpStatusCode.Unauthorized) throw new IOException("矿机网页密码不正确，请重新连接 OS");
                // 429 is compared as an int.
                if ((int)code == 429) throw new IOException("密码尝试过多，请一分钟后重新连接");
                throw new IOException("无法读取矿机网页，请检查 IP、端口和局域网 / VPN 连接", exception);
            }
        }
    }
    public static void OpenPage(IWin32Window owner, Settings settings, Worker worker) {
        Dictionary<string, object> connection = Connection(settings, worker);
        // Cloud workers open the hosted device page with an escaped id. Other workers open the
        // root URI of their saved port, or 9999; Address throws if there is no usable IP.
        string url = worker.Route == "cloud"
            ? "https://device.example/device/?id=" + Uri.EscapeDataString(worker.Id) + "&account=" + settings.RelayAccount.ToString()
            : Address(worker, J.I(connection, "port", 9999)).AbsoluteUri;
        // Shell execution hands the URL to the default browser.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
}
