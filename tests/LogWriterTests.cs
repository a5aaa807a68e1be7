using System;
using System.IO;
using DranoTro.SharePoint.BDC.LogWriter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
  public class LogWriterTests {
    [Fact]
    public void EachLevelReachesTheTraceUnderItsCategoryAndSeverity() {
      TextWriter error = Console.Error;
      StringWriter trace = new StringWriter();
      Console.SetError(trace);
      try {
        ILogWriter logger = LoggerFactory.GetLogger();
        logger.LogError("error {0}", 1);
        logger.LogWarning("warning {0}", 2);
        logger.LogInfo("info {0}", 3);
        logger.LogVerbose("verbose {0}", 4);
        // The braces in this message are not a format placeholder; the last expected line shows
        // them kept as written, with an empty stack trace since the exception was never thrown.
        logger.LogError(new InvalidOperationException("broken {json}"));
      } finally {
        Console.SetError(error);
      }
      string area = "Aspire SharePoint Publisher | ";
      Assert.Equal(new[] {
        area + "Aspire_Error | Unexpected | error 1",
        area + "Aspire_Warning | High | warning 2",
        area + "Aspire_Info | Medium | info 3",
        area + "Aspire_Verbose | Verbose | verbose 4",
        area + "Aspire_Error | Unexpected | Exception of type InvalidOperationException: broken {json} - Stack trace: ",
      }, trace.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
    }
  }
}
