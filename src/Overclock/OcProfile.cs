using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bravato.Controller;

namespace Bravato.Overclock {
/// <summary>One overclock parameter: a whole number within its range.</summary>
public sealed class OcField {
  public readonly string Key, Label, Unit;
  readonly int min, max;
  public OcField(string key, string label, string unit, int min, int max) { Key = key; Label = label; Unit = unit; this.min = min; this.max = max; }
  public int Parse(string text) {
    int value;
    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < min || value > max)
      throw new ArgumentException(Label + "请输入 " + min + "–" + max + " " + Unit);
    return value;
  }
}

/// <summary>
/// The rig's overclock command: values for every card (All) or for the cards named by PCI address,
/// per-card values overriding the defaults.
/// </summary>
public sealed class OcProfile {
  public static readonly OcField[] Fields = {
    new OcField("core_offset", "核心偏移", "MHz", -1000, 1000), new OcField("memory_offset", "显存偏移", "MHz", -5000, 5000),
    new OcField("core_lock", "核心锁频", "MHz", 0, 5000), new OcField("memory_lock", "显存锁频", "MHz", 0, 15000),
    new OcField("power_w", "功耗上限", "W", 0, 1000), new OcField("fan", "风扇", "%", 0, 100)
  };
  public bool All;
  public Dictionary<string, int> Defaults = new Dictionary<string, int>();
  public Dictionary<string, Dictionary<string, int>> Cards = new Dictionary<string, Dictionary<string, int>>();
  static Dictionary<string, int> Values(object value) {
    return J.Map(value).ToDictionary(x => x.Key, x => Convert.ToInt32(x.Value, CultureInfo.InvariantCulture));
  }
  public static OcProfile Parse(Dictionary<string, object> command) {
    return new OcProfile { All = J.B(command, "all"), Defaults = Values(J.Get(command, "defaults")),
      Cards = J.Map(J.Get(command, "cards")).ToDictionary(x => x.Key, x => Values(x.Value)) };
  }
  static Dictionary<string, object> Obj(Dictionary<string, int> values) { return values.ToDictionary(x => x.Key, x => (object)x.Value); }
  public Dictionary<string, object> ToCommand() {
    return new Dictionary<string, object> { { "cmd", "oc" }, { "all", All }, { "defaults", Obj(Defaults) },
      { "cards", Cards.ToDictionary(x => x.Key, x => (object)Obj(x.Value)) } };
  }
}
}
