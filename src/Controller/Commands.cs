using System.Collections.Generic;

namespace Bravato.Controller {
/// <summary>The parameters that Parameter.Parse has rules for.</summary>
public static class Commands {
  public static readonly List<Parameter> Parameters = new List<Parameter> {
    new Parameter("worker", "矿工名", "worker", "", "text"),
    new Parameter("computer_name", "计算机名", "computer_name", "", "text")
  };
}

/// <summary>Reads parameter values for a Windows rig.</summary>
public static class OsCompatibility {
  public static object ParseWindows(Parameter p, string text) { return p.Parse(text); }
}
}
