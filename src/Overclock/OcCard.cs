using System.Collections.Generic;
using Bravato.Controller;

namespace Bravato.Overclock {
/// <summary>One GPU of a rig as its OS status reports it; Info holds the status values by key.</summary>
public sealed class OcCard {
  public string WorkerId = "", WorkerName = "", Pci = "", Name = "";
  public int Index;
  public Dictionary<string, object> Info = new Dictionary<string, object>();
  /// <summary>A card is the same card only on the same rig in the same slot.</summary>
  public string Identity { get { return WorkerId + "/" + Pci; } }
  public OcCard Copy() { var c = (OcCard)MemberwiseClone(); c.Info = J.Clone(Info) ?? new Dictionary<string, object>(); return c; }
}

public static class OcData {
  public static object Get(Dictionary<string, object> d, string key) { return J.Get(d, key); }
  public static string Text(Dictionary<string, object> d, string key) { return J.S(d, key); }
  /// <summary>A dictionary from alternating keys and values.</summary>
  public static Dictionary<string, object> Obj(params object[] keyValues) {
    var d = new Dictionary<string, object>();
    for (var i = 0; i + 1 < keyValues.Length; i += 2) d[(string)keyValues[i]] = keyValues[i + 1];
    return d;
  }
}
}
