// Stand-in for the Windows Identity Foundation claim types that SharePoint ships: only what this
// project calls.
using System.Collections.Generic;
using System.Security.Principal;

namespace Microsoft.IdentityModel.Claims {
  public class Claim {
    /// <summary>
    /// valueType and originalIssuer are dropped here, whereas the Windows Identity Foundation Claim
    /// keeps both as properties.
    /// </summary>
    public Claim(string claimType, string value, string valueType, string issuer, string originalIssuer) {
      ClaimType = claimType;
      Value = value;
      Issuer = issuer;
    }

    public string ClaimType { get; }

    public string Value { get; }

    public string Issuer { get; }
  }

  public interface IClaimsIdentity : IIdentity {
    IList<Claim> Claims { get; }
  }

  public class ClaimsIdentity : IClaimsIdentity {
    public ClaimsIdentity(IEnumerable<Claim> claims) {
      Claims = new List<Claim>(claims);
    }

    public IList<Claim> Claims { get; }

    public string AuthenticationType { get { return "Federation"; } }

    public bool IsAuthenticated { get { return true; } }

    public string Name { get { return null; } }
  }
}
