using System;
using System.IO;
using System.Linq;
using System.Net;
using ExampleHost;
using Xunit;

namespace Tests {
  public sealed class GroupExpansionFixture : IDisposable {
    private readonly HttpListener listener;
    private readonly string usersFile = Path.GetTempFileName();

    public GroupExpansionFixture() {
      File.WriteAllLines(usersFile, new[] { "ann: staff, ACME\\finance", "acme\\ann: domain-staff" });
      Url = "http://localhost:" + StagingFixture.FreePort() + "/groupExpansion";
      listener = GroupExpansion.Program.Start(Url, usersFile);
    }

    public string Url { get; }

    public void Dispose() {
      listener.Close();
      File.Delete(usersFile);
    }
  }

  public class SecurityTrimmerTests : IClassFixture<GroupExpansionFixture> {
    private const string LoginName = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/loginname=ACME\\Ann";
    private readonly GroupExpansionFixture groupExpansion;

    public SecurityTrimmerTests(GroupExpansionFixture groupExpansion) {
      this.groupExpansion = groupExpansion;
    }

    [Fact]
    public void TheUsersGroupsComeBackAsAclClaims() {
      Assert.Equal(new[] { "http://aspire.sharepoint.com/acl staff aspire", "http://aspire.sharepoint.com/acl ACME\\finance aspire" }, Trim("ge~" + groupExpansion.Url, LoginName));
    }

    [Fact]
    public void UseDomainTrueKeepsTheDomainAndOneThatDoesNotParseKeepsTheDefault() {
      Assert.Equal(new[] { "domain-staff" }, Groups("useDomain~true", LoginName));
      // A useDomain that does not parse as true, such as yes, gives the same groups as no setting,
      // namely those of ann.
      Assert.Equal(new[] { "staff", "ACME\\finance" }, Groups("useDomain~yes", LoginName));
    }

    [Fact]
    public void AUserIdClaimGoesThroughItsProfilesSavedAccountName() {
      // The expected groups of ann follow from the profile stored under the claim's value with i:
      // in front, whose saved account name is ACME\Ann.
      string[] profileAndClaim = { "--profile", "i:0#.w|acme\\ann=ACME\\Ann", "http://schemas.microsoft.com/sharepoint/2009/08/claims/userid=0#.w|acme\\ann" };

      Assert.Equal(new[] { "staff", "ACME\\finance" }, Groups("userProfileWebApp~http://sharepoint.example.com", profileAndClaim));
    }

    [Fact]
    public void WithGeEmptyOrTheServiceUnreachableNoClaimsComeBack() {
      Assert.Empty(Trim("ge~", LoginName));
      Assert.Empty(Trim("ge~http://localhost:" + StagingFixture.FreePort() + "/groupExpansion", LoginName));
    }

    [Fact]
    public void AnIdentityWithoutAKnownUserClaimGetsNoClaims() {
      Assert.Empty(Trim("ge~" + groupExpansion.Url, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress=ann@example.com"));
    }

    private string[] Groups(string properties, params string[] profilesAndClaims) {
      return Program.Trim("ge~" + groupExpansion.Url + "~" + properties, profilesAndClaims).Select(access => access.Item1.Value).ToArray();
    }

    private static string[] Trim(string properties, params string[] profilesAndClaims) {
      return Program.Trim(properties, profilesAndClaims).Select(access => access.Item1.ClaimType + " " + access.Item1.Value + " " + access.Item1.Issuer).ToArray();
    }
  }
}
