/*
 * Sends log messages to SharePoint's ULS trace log through one lazily created diagnostics service
 * for the local farm. Each Log method formats its text, looks up its category by name in the area
 * that ProvideAreas supplies to the base class, and calls WriteTrace with the severity paired to
 * that level. The name constants are the only link between the lookup and the category
 * definitions, so both places must use the same ones.
 */
using System;
using System.Collections.Generic;
using DranoTro.SharePoint.BDC.LogWriter;
using Microsoft.SharePoint.Administration;

namespace DranoTro.SharePoint.BDC.LogWriter {
  public class UlsLogWriter : SPDiagnosticsServiceBase, ILogWriter {
    private const string DiagnosticAreaName = "Aspire SharePoint Publisher";
    private const string ErrorCategoryName = "Aspire_Error";
    private const string InfoCategoryName = "Aspire_Info";
    private const string VerboseCategoryName = "Aspire_Verbose";
    private const string WarningCategoryName = "Aspire_Warning";
    /// <summary>
    /// Guards creation of the single instance so that concurrent first calls build only one.
    /// </summary>
    private static readonly object LockObject = new object();
    private static UlsLogWriter instance;

    private UlsLogWriter()
      : base(DiagnosticAreaName, SPFarm.Local) {
    }

    public static UlsLogWriter Instance {
      get {
        // Once the instance exists, it is returned without taking the lock.
        if (instance != null) {
          return instance;
        }

        lock (LockObject) {
          // Checked again inside the lock because another thread may have created the instance
          // after the outer check.
          if (instance == null) {
            instance = new UlsLogWriter();
          }
        }

        return instance;
      }
    }

    public static ILogWriter GetInstance() {
      return Instance;
    }

    /// <summary>
    /// Formats with string.Format before delegating, so the placeholders must match args; "Item
    /// {0}" with 5 gives "Item 5".
    /// </summary>
    public void LogError(string format, params object[] args) {
      this.LogError(string.Format(format, args));
    }

    public void LogError(string message) {
      SPDiagnosticsCategory category = Instance.Areas[DiagnosticAreaName].Categories[ErrorCategoryName];
      Instance.WriteTrace(0, category, TraceSeverity.Unexpected, message);
    }

    /// <summary>
    /// Flattens the exception's type name, message and stack trace into one error line; inner
    /// exceptions are not included.
    /// </summary>
    public void LogError(Exception ex) {
      this.LogError(string.Format("Exception of type {0}: {1} - Stack trace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace));
    }

    public void LogInfo(string format, params object[] args) {
      this.LogInfo(string.Format(format, args));
    }

    public void LogInfo(string message) {
      SPDiagnosticsCategory category = Instance.Areas[DiagnosticAreaName].Categories[InfoCategoryName];
      Instance.WriteTrace(0, category, TraceSeverity.Medium, message);
    }

    public void LogVerbose(string format, params object[] args) {
      this.LogVerbose(string.Format(format, args));
    }

    public void LogVerbose(string message) {
      SPDiagnosticsCategory category = Instance.Areas[DiagnosticAreaName].Categories[VerboseCategoryName];
      Instance.WriteTrace(0, category, TraceSeverity.Verbose, message);
    }

    public void LogWarning(string format, params object[] args) {
      this.LogWarning(string.Format(format, args));
    }

    public void LogWarning(string message) {
      SPDiagnosticsCategory category = Instance.Areas[DiagnosticAreaName].Categories[WarningCategoryName];
      Instance.WriteTrace(0, category, TraceSeverity.High, message);
    }

    /// <summary>
    /// The base class calls this to learn the area and its four categories; each category's default
    /// trace severity matches the one its Log method passes to WriteTrace.
    /// </summary>
    protected override IEnumerable<SPDiagnosticsArea> ProvideAreas() {
      IList<SPDiagnosticsCategory> categories = new List<SPDiagnosticsCategory>();
      categories.Add(new SPDiagnosticsCategory(ErrorCategoryName, TraceSeverity.Unexpected, EventSeverity.Error));
      categories.Add(new SPDiagnosticsCategory(WarningCategoryName, TraceSeverity.High, EventSeverity.Warning));
      categories.Add(new SPDiagnosticsCategory(InfoCategoryName, TraceSeverity.Medium, EventSeverity.Information));
      categories.Add(new SPDiagnosticsCategory(VerboseCategoryName, TraceSeverity.Verbose, EventSeverity.Verbose));
      IList<SPDiagnosticsArea> areas = new List<SPDiagnosticsArea>();
      areas.Add(new SPDiagnosticsArea(DiagnosticAreaName, categories));
      return areas;
    }
  }
}
