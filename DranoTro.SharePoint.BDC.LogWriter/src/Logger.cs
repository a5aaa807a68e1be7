namespace DranoTro.SharePoint.BDC.LogWriter {
  /// <summary>
  /// The writer that code without a writer of its own logs to; the plug-in sets it to its own.
  /// </summary>
  public static class Logger {
    public static ILogWriter Instance { get; set; } = LoggerFactory.GetLogger();
  }
}
