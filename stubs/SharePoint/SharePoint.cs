// Stand-in for SharePoint's own site, security and claim types: only what this project calls.
using System;

namespace Microsoft.SharePoint {
  public static class SPSecurity {
    /// <summary>
    /// There is no application pool identity to leave here, so the code runs as it is.
    /// </summary>
    public static void RunWithElevatedPrivileges(Action codeToRunElevated) {
      codeToRunElevated();
    }
  }

  public class SPSite : IDisposable {
    public SPSite(string url) {
      Url = url;
    }

    public string Url { get; }

    public void Dispose() {
    }
  }

  public class SPServiceContext {
    public static SPServiceContext GetContext(SPSite site) {
      return new SPServiceContext();
    }
  }
}

namespace Microsoft.SharePoint.Administration.Claims {
  public static class SPClaimTypes {
    public const string UserLogonName = "http://schemas.microsoft.com/sharepoint/2009/08/claims/userlogonname";

    public static bool Equals(string claimType1, string claimType2) {
      return string.Equals(claimType1, claimType2, StringComparison.OrdinalIgnoreCase);
    }
  }
}
