/*
 * Each level takes either a format string with its arguments or a ready message; only the error
 * level also accepts an exception.
 */
using System;

namespace DranoTro.SharePoint.BDC.LogWriter {
  /// <summary>
  /// Writes the connector's messages at four levels.
  /// </summary>
  public interface ILogWriter {
    void LogError(string format, params object[] args);

    void LogError(string message);

    void LogError(Exception ex);

    void LogInfo(string format, params object[] args);

    void LogInfo(string message);

    void LogVerbose(string format, params object[] args);

    void LogVerbose(string message);

    void LogWarning(string format, params object[] args);

    void LogWarning(string message);
  }
}
