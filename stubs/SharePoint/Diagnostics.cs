// Stand-in for SharePoint's own diagnostics types (Microsoft.SharePoint.Administration): only what
// this project calls. WriteTrace writes one line to standard error instead of the ULS trace log.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration {
  public enum TraceSeverity { Verbose, Medium, High, Unexpected }

  public enum EventSeverity { Verbose, Information, Warning, Error }

  public class SPFarm {
    public static SPFarm Local { get; } = new SPFarm();
  }

  public class SPDiagnosticsCategory {
    public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity) {
      Name = name;
    }

    public string Name { get; }

    public SPDiagnosticsArea Area { get; internal set; }
  }

  public class SPDiagnosticsArea {
    public SPDiagnosticsArea(string name, IEnumerable<SPDiagnosticsCategory> categories) {
      Name = name;
      Categories = categories.ToDictionary(category => category.Name);
      foreach (SPDiagnosticsCategory category in Categories.Values) {
        category.Area = this;
      }
    }

    public string Name { get; }

    public IDictionary<string, SPDiagnosticsCategory> Categories { get; }
  }

  public abstract class SPDiagnosticsServiceBase {
    private IDictionary<string, SPDiagnosticsArea> areas;

    protected SPDiagnosticsServiceBase(string name, SPFarm farm) {
    }

    public IDictionary<string, SPDiagnosticsArea> Areas {
      get { return areas ?? (areas = ProvideAreas().ToDictionary(area => area.Name)); }
    }

    /// <summary>
    /// The message is written as given: it is not a format string.
    /// </summary>
    public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output) {
      Console.Error.WriteLine("{0} | {1} | {2} | {3}", category.Area.Name, category.Name, severity, output);
    }

    protected virtual IEnumerable<SPDiagnosticsArea> ProvideAreas() {
      return Enumerable.Empty<SPDiagnosticsArea>();
    }
  }
}
