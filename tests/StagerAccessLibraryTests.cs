using DranoTro.StagerAccessLibrary;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests {
  public class StagerAccessLibraryTests : IClassFixture<StagingFixture> {
    private readonly StagingFixture staging;

    public StagerAccessLibraryTests(StagingFixture staging) {
      this.staging = staging;
    }

    [Fact]
    public void ARecordAddedUnderAKeyWithQuotesIsFetchedUnderThatKey() {
      Repository repository = new Repository { Url = staging.Url };
      StorageUnit unit = new StorageUnit { Name = "keys", Scope = "connector" };

      // The content is passed as JSON members without braces, and the test expects the record
      // under the scope connector and under the key with LOCAL_ZONE: in front.
      Transaction.Add(repository, unit, "\"title\": \"Budget\"", Transaction.OVERWRITE_POLICY, "Budget \"draft\".xlsx", 1);

      Assert.Equal("Budget", Access.Fetch(repository, unit, "LOCAL_ZONE:Budget \"draft\".xlsx").GetRecord("content").GetRecord("connector").GetProperty("title"));
    }

    [Fact]
    public void ARecordArraysRecordsAndArraysAreFoundByTheirIndex() {
      RecordArray array = new RecordArray(JArray.Parse("[{'name':'a'},[{'name':'b'}]]"));

      Assert.Equal("a", array.GetRecord("0").GetProperty("name"));
      Assert.Equal("b", array.GetArray("1").GetFirstRecord().GetProperty("name"));
    }
  }
}
