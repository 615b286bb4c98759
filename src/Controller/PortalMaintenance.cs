using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bravato.Controller {
public static class PortalMaintenance {
  public static object[] Snapshot(IEnumerable<Dictionary<string, object>> rows, DateTime since, DateTime now) {
    var result = new List<object>();
    var sequences = new Dictionary<string, int>();
    // Only repair rows count; diagnostic rows are excluded even when marked as repairs.
    foreach (var row in rows.Where(x => J.B(x, "repair", false) && !J.B(x, "diagnostic", false))) {
      DateTime at;
      if (!DateTime.TryParseExact(J.S(row, "time", ""), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out at)) continue;
      // Rows are kept only from `since` onward, within the last 90 days and no more than 5 minutes
      // ahead of now, compared in UTC.
      if (at < since || at.ToUniversalTime() < now.ToUniversalTime().AddDays(-90) || at.ToUniversalTime() > now.ToUniversalTime().AddMinutes(5)) continue;
      var message = UserText.Log(J.S(row, "msg", "")); if (string.IsNullOrWhiteSpace(message)) continue;
      if (message.Length > 1000) message = message.Substring(0, 1000) + "…";
      var worker = J.S(row, "worker", "群控"); var device = J.S(row, "id", ""); var operation = J.S(row, "operation_id", ""); var state = J.S(row, "operation_state", "");
      if (worker.Length > 40) worker = worker.Substring(0, 40);
      if (device.Length > 128) continue;
      if (state == "pending") state = "running"; if (state == "succeeded") state = "success";
      if (!new[] { "running", "success", "failed", "unconfirmed" }.Contains(state)) state = J.I(row, "kind", 0) == 3 ? "failed" : "info";
      var id = operation;
      if (id == "") {
        // Rows without an operation id get a digest of time, device, worker and raw message.
        // Identical rows receive suffixes -0, -1, … so each stays distinct.
        var full = J.Digest(J.S(row, "time", "") + "\n" + device + "\n" + worker + "\n" + J.S(row, "msg", ""));
        var sequence = 0; sequences.TryGetValue(full, out sequence); sequences[full] = sequence + 1; id = full + "-" + sequence;
      }
      // Over-long ids are digested down to a bounded length.
      if (id.Length > 128) id = J.Digest(id);
      result.Add(new Dictionary<string, object> { { "id", id }, { "device", device }, { "actor", worker }, { "message", message }, { "state", state }, { "at", (long)(at.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds } });
    }
    // Only the last 100 qualifying rows are returned, in input order.
    return result.Skip(Math.Max(0, result.Count - 100)).ToArray();
  }
}
}
