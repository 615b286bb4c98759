using System;
using System.IO;
using System.Linq;

namespace Bravato.Controller {
/// <summary>
/// Tracks portal reachability and decides when a single reminder about a sustained outage is due.
/// </summary>
public sealed class PortalConnectionState {
  public static readonly TimeSpan ReminderDelay = TimeSpan.FromMinutes(1);
  public static readonly TimeSpan ReminderCooldown = TimeSpan.FromMinutes(10);
  public const int ReminderFailures = 5;
  private DateTime firstFailure, lastReminder;
  private bool reminded;
  public int Failures { get; private set; }
  public DateTime LastSuccess { get; private set; }
  public bool IsOnline(DateTime now) {
    // Online needs no pending failures and a success within the last 20 seconds; a state that
    // never succeeded is offline.
    return Failures == 0 && LastSuccess != DateTime.MinValue && now - LastSuccess < TimeSpan.FromSeconds(20);
  }
  public void Succeeded(DateTime now) {
    LastSuccess = now;
    Failures = 0;
    // A success ends the outage, so the next failure starts a fresh grace period and may remind
    // again, subject to the cooldown.
    firstFailure = DateTime.MinValue;
    reminded = false;
  }
  public void Reset() {
    Failures = 0;
    LastSuccess = DateTime.MinValue;
    firstFailure = DateTime.MinValue;
    reminded = false;
  }
  public bool Failed(DateTime now) {
    if (Failures == 0) firstFailure = now;
    // The counter is capped so a very long outage cannot overflow.
    Failures = Math.Min(Failures + 1, 1000000);
    // A reminder needs at least 5 consecutive failures and 1 minute since the first, and fires at
    // most once per outage. For example, failures at 10, 30, 50 and 70 s stay silent, and one at
    // 90 s reminds.
    if (reminded || Failures < ReminderFailures || now - firstFailure < ReminderDelay) return false;
    // The cooldown is kept across successes, so a flapping link reminds at most once every 10
    // minutes.
    if (lastReminder != DateTime.MinValue && now - lastReminder < ReminderCooldown) return false;
    reminded = true;
    lastReminder = now;
    return true;
  }
}

internal static class PortalConnectionTests {
  public static void Run(Action<string, bool> check, Settings settings) {
    var t0 = new DateTime(2026, 10, 30, 0, 0, 0, DateTimeKind.Utc);
    var state = new PortalConnectionState();
    check("new portal connection stays offline", !state.IsOnline(t0));
    state.Succeeded(t0);
    check("full sync marks portal online", state.IsOnline(t0));
    check("short disconnect is silent and offline", !state.Failed(t0.AddSeconds(1)) && !state.IsOnline(t0.AddSeconds(1)));
    state.Succeeded(t0.AddSeconds(2));
    check("recovery resets consecutive failures", state.Failures == 0 && state.IsOnline(t0.AddSeconds(2)));
    for (var i = 0; i < 4; i++) check("first four failures stay silent " + i, !state.Failed(t0.AddSeconds(10 + i * 20)));
    check("fifth sustained failure reminds once", state.Failed(t0.AddSeconds(90)));
    check("long outage does not repeatedly remind", !state.Failed(t0.AddHours(1)));
    state.Succeeded(t0.AddHours(1));
    check("successful sync restores online", state.IsOnline(t0.AddHours(1)));
    check("stale sync no longer claims online", !state.IsOnline(t0.AddHours(1).AddSeconds(21)));

    var rapid = new PortalConnectionState();
    for (var i = 0; i < 8; i++) check("rapid failures wait for one minute " + i, !rapid.Failed(t0.AddSeconds(i)));
    check("sustained rapid outage reminds after grace", rapid.Failed(t0.AddSeconds(61)));
    rapid.Succeeded(t0.AddSeconds(62));
    for (var i = 0; i < 6; i++) rapid.Failed(t0.AddSeconds(63 + i * 15));
    check("flapping connection respects reminder cooldown", !rapid.Failed(t0.AddSeconds(200)));
    check("new sustained outage reminds after cooldown", rapid.Failed(t0.AddSeconds(662)));

    var root = Path.Combine(settings.Root, "portal-connection-tests");
    Directory.CreateDirectory(root);
    var logs = new LogBook(root);
    var fleet = new Fleet(settings);
    using (var network = new Network(settings, fleet, logs, new Catalog(settings, false))) {
      network.PortalSyncSucceeded(t0, settings.Snapshot());
      for (var i = 0; i < 10; i++) {
        network.PortalSyncFailed(t0.AddSeconds(i + 1));
        network.PortalSyncSucceeded(t0.AddSeconds(i + 2), settings.Snapshot());
      }
      check("brief disconnects do not spam login or error logs", logs.Snapshot().Count == 1);
      for (var i = 0; i < 6; i++) network.PortalSyncFailed(t0.AddSeconds(20 + i * 20));
      check("persistent connection reminder is informational", logs.Snapshot().Count == 2 && logs.Snapshot().All(row => J.I(row, "kind", 0) == 2));
      network.PortalSyncFailed(t0.AddHours(1));
      check("same outage reminder is not repeated", logs.Snapshot().Count == 2);
      network.PortalSyncSucceeded(t0.AddHours(2), settings.Snapshot());
      check("recovery does not append another login row", logs.Snapshot().Count == 2);
    }
  }
}
}
