/*
 * Hands callers the shared ULS-backed logger as an ILogWriter.
 */
namespace DranoTro.SharePoint.BDC.LogWriter {
  public static class LoggerFactory {
    public static ILogWriter GetLogger() {
      return UlsLogWriter.GetInstance();
    }
  }
}
