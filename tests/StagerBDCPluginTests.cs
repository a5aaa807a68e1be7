using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DranoTro.SharePoint.BDC.AspireBdo;
using DranoTro.SharePoint.BDC.AspireDal;
using DranoTro.StagerAccessLibrary;
using DranoTro.StagerBDCPlugin.StagerBDCPluginModel;
using ExampleHost;
using Microsoft.BusinessData.MetadataModel.Collections;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests {
  public class StagerBDCPluginTests : IClassFixture<StagingFixture> {
    private readonly StagingFixture staging;

    public StagerBDCPluginTests(StagingFixture staging) {
      this.staging = staging;
    }

    [Fact]
    public void FullCrawlGivesEachAddedOrUpdatedDocumentAndStoresThePosition() {
      // Transaction 3 deletes c, which never had a record, so only a and b come back, and the
      // stored position is the last transaction id, 3.
      WriteUnit("full", Item(1, "ADD", "a", "'author':['Ann','Ben'],'title':'A'", "{'name':'staff','access':'allow'}"), Item(2, "ADD", "b"), Item(3, "DELETE", "c"));

      AspireDocument[] documents = Connector("full").GetAspireDocuments().OrderBy(document => document.DocumentId).ToArray();

      Assert.Equal(new[] { "a", "b" }, documents.Select(document => document.DocumentId));
      AspireDocument a = documents[0];
      Assert.Equal("text of a 1", a.Content);
      Assert.Equal("http://intranet.example.com/docs/a%2Ev1%2Ehtml", a.Url);
      Assert.Equal(new DateTime(2026, 11, 1, 1, 0, 0, DateTimeKind.Utc), a.LastModifiedTime);
      Assert.Equal(new[] { "author=Ann", "author=Ben", "title=A" }, a.CrawledProperties.Select(property => property.PropertyName + "=" + property.PropertyValue).OrderBy(text => text));
      Assert.True(a.UsesPluggableAuth);
      Assert.Equal(new[] { "allow staff aspire" }, Entries(a.SecurityDescriptor));
      Assert.Null(documents[1].SecurityDescriptor);
      Assert.Equal("3", StoredPosition("full"));
    }

    [Fact]
    public void OneDocumentComesFromTheCacheElseFromTheRepository() {
      WriteUnit("single", Item(1, "ADD", "a"));
      StagerBDCPlugin connector = Connector("single");
      // The crawl caches a as of transaction 1, so the later UPDATE is not seen when a is asked
      // for alone, while b, which is not cached, is fetched from the repository.
      connector.GetAspireDocuments().ToList();
      WriteUnit("single", Item(1, "ADD", "a"), Item(2, "UPDATE", "a"), Item(3, "ADD", "b"), Item(4, "DELETE", "c"));

      Assert.Equal("text of a 1", connector.GetAspireDocument("a").Content);
      Assert.Equal("text of b 3", connector.GetAspireDocument("b").Content);
      Assert.Throws<Exception>(() => connector.GetAspireDocument("c"));
    }

    [Fact]
    public void NewItemsAreThoseAddedOrUpdatedSinceTheStoredPosition() {
      WriteUnit("new", Item(1, "ADD", "a"), Item(2, "ADD", "b"));
      StagerBDCPlugin connector = Connector("new");
      connector.GetAspireDocuments().ToList();
      // The crawl stored position 2; after it, transaction 3 updates a, 4 adds c and 5 deletes b,
      // so the new ids are a and c but not b.
      WriteUnit("new", Item(1, "ADD", "a"), Item(2, "ADD", "b"), Item(3, "UPDATE", "a"), Item(4, "ADD", "c"), Item(5, "DELETE", "b"));

      DateTime timestamp = DateTime.UtcNow;
      Assert.Equal(new[] { "a", "c" }, connector.GetNewAspireDocuments(ref timestamp).OrderBy(id => id));
      // Once reported as new, a reads as its update from transaction 3 rather than as the crawled
      // record.
      Assert.Equal("text of a 3", connector.GetAspireDocument("a").Content);
    }

    [Fact]
    public void DeletedItemsAreThoseDeletedSinceTheStoredPositionWhichThenAdvances() {
      WriteUnit("deleted", Item(1, "ADD", "a"), Item(2, "ADD", "b"));
      StagerBDCPlugin connector = Connector("deleted");
      connector.GetAspireDocuments().ToList();
      WriteUnit("deleted", Item(1, "ADD", "a"), Item(2, "ADD", "b"), Item(3, "DELETE", "a"), Item(4, "ADD", "c"));

      DateTime timestamp = DateTime.UtcNow;
      Assert.Equal(new[] { "c" }, connector.GetNewAspireDocuments(ref timestamp));
      Assert.Equal(new[] { "a" }, connector.GetDeletedAspireDocuments(ref timestamp));
      // After the deleted call the stored position is 4, so the following call for new ids finds
      // nothing.
      Assert.Equal("4", StoredPosition("deleted"));
      Assert.Empty(connector.GetNewAspireDocuments(ref timestamp));
    }

    [Fact]
    public void ALaterTransactionOfTheSameIdWinsWhicheverBatchHoldsIt() {
      WriteUnit("later", Item(1, "ADD", "a"), Item(2, "ADD", "b"), Item(3, "UPDATE", "a"), Item(4, "DELETE", "b"), Item(5, "UPDATE", "a"));

      // With batches of two, a's transactions 1, 3 and 5 span three batches and b's delete falls
      // in the second, so only a remains, as of transaction 5.
      AspireDocument[] documents = Connector("later", "BatchSize", "2").GetAspireDocuments().ToArray();

      Assert.Equal("text of a 5", Assert.Single(documents).Content);
    }

    [Fact]
    public void ACrawlPagesOverEveryBatchWhenTheUnitIsLargerThanOne() {
      WriteUnit("paged", Enumerable.Range(1, 7).Select(id => Item(id, "ADD", "d" + id)).ToArray());

      Assert.Equal(7, Connector("paged", "BatchSize", "3").GetAspireDocuments().Count());
      Assert.Equal("7", StoredPosition("paged"));
    }

    [Fact]
    public void AnEndFullScanGivesNoDocumentAndADeleteOneWithoutContent() {
      // The end-of-full-scan marker gives no document, and the delete gives a document with empty
      // content; actions come back in lower case.
      IList<DocumentBdo> documents = new DocumentDao().GetDocuments(Batch(Item(1, "ADD", "a"), Item(2, "DELETE", "b"), Item(3, "ENDFULLSCAN", "")));

      Assert.Equal(new[] { "a add text of a 1", "b delete " }, documents.Select(document => document.Id + " " + document.Action + " " + document.Content).OrderBy(text => text));
    }

    [Fact]
    public void ATransactionWithoutTheUnitsScopeGivesNoDocumentAndIsLogged() {
      BatchBdo batch = Batch(Item(1, "ADD", "a"));
      // Item puts the record under the scope connector, so with the scope archive the transaction
      // has nothing to read.
      batch.StorageUnitScope = "archive";
      TextWriter error = Console.Error;
      StringWriter trace = new StringWriter();
      Console.SetError(trace);
      try {
        Assert.Empty(new DocumentDao().GetDocuments(batch));
      } finally {
        Console.SetError(error);
      }
      Assert.Contains("Aspire_Error | Unexpected | Document of transaction 1 not read", trace.ToString());
    }

    [Fact]
    public void UseFullNameNamesAnAclByItsFullNameElseDomainAndName() {
      // Each backslash is doubled once for C# and once for JSON, so the full name is F\full.
      string acls = "{'name':'n1','domain':'D','fullname':'F\\\\full','access':'allow'},{'name':'n2','domain':'D','access':'deny'},{'name':'n3','access':'allow'}";
      BatchBdo batch = Batch(Item(1, "ADD", "full", "'use_full_name':'true'", acls), Item(2, "ADD", "short", "'use_full_name':'false'", acls));

      // With use_full_name true, n1 is named by its full name, n2 by domain and name, and n3,
      // which has no domain, by name alone. With false every name is bare, and true marks allow.
      Dictionary<string, IDictionary<string, bool>> acl = new DocumentDao().GetDocuments(batch).ToDictionary(document => document.Id, document => document.DocumentAcls);

      Assert.Equal(new Dictionary<string, bool> { { "F\\full", true }, { "D\\n2", false }, { "n3", true } }, acl["full"]);
      Assert.Equal(new Dictionary<string, bool> { { "n1", true }, { "n2", false }, { "n3", true } }, acl["short"]);
    }

    [Fact]
    public void TheDescriptorHoldsAllowAndDenyClaimsForAspireAndIsAbsentForPublic() {
      WriteUnit("issuer", Item(1, "ADD", "a", "", "{'name':'staff','access':'allow'},{'name':'\\\\guests','access':'deny'}"));

      AspireDocument aspire = Connector("issuer").GetAspireDocuments().Single();
      AspireDocument plain = Connector("issuer", "ClaimsIssuer", "public").GetAspireDocuments().Single();

      // The deny entry's name \guests, with nothing before the backslash, comes back as .\guests.
      Assert.Equal(new[] { "allow staff aspire", "deny .\\guests aspire" }, Entries(aspire.SecurityDescriptor));
      Assert.Null(plain.SecurityDescriptor);
      Assert.False(plain.UsesPluggableAuth);
    }

    private StagerBDCPlugin Connector(string unit, params string[] settings) {
      // The model file is read from the test's working directory. Then the repository URL, the
      // unit name and any name and value pairs in settings replace its properties.
      INamedPropertyDictionary properties = Program.ReadModelProperties("StagerBDCPlugin.bdcm");
      properties["RepositoryUrl"] = staging.Url;
      properties["StorageUnitName"] = unit;
      for (int i = 0; i < settings.Length; i += 2) {
        properties[settings[i]] = settings[i + 1];
      }
      return Program.LoadConnector(properties);
    }

    /// <summary>
    /// A transaction of the unit's file; an ADD or UPDATE holds a record with the given extra
    /// fields and ACLs.
    /// </summary>
    private static JObject Item(int id, string type, string recordId, string fields = "", string acls = "") {
      // The hour equals the id, so transaction 1 is stamped 01:00:00Z on one fixed day, and its
      // last_modified is the same text.
      string timestamp = new DateTime(2026, 11, 1, id, 0, 0).ToString("s") + "Z";
      string record = string.Format("{{'content':{{'connector':{{'fields':{{'displayUrl':'http://intranet.example.com/docs/{0}.v1.html','text':'text of {0} {1}','last_modified':'{2}'{3}}},'acls':[{4}]}}}}}}",
        recordId, id, timestamp, fields.Length > 0 ? "," + fields : "", acls);
      return JObject.Parse(string.Format("{{'transaction':{{'_id':'{0}','type':'{1}','recordId':'{2}','timestamp':'{3}'}}{4}}}",
        id, type, recordId, timestamp, type == "ADD" || type == "UPDATE" ? ",'record':" + record : ""));
    }

    /// <summary>
    /// A batch of the items as the access library reads them from the repository.
    /// </summary>
    private static BatchBdo Batch(params JObject[] items) {
      return new BatchBdo { StorageUnitScope = "connector", Records = items.Select(item => new DranoTro.StagerAccessLibrary.Record(JObject.Parse(item.ToString()))).ToList() };
    }

    private void WriteUnit(string unit, params JObject[] items) {
      File.WriteAllText(Path.Combine(staging.Folder, unit + ".json"), new JArray(items).ToString());
    }

    private string StoredPosition(string unit) {
      JArray publisher = JArray.Parse(File.ReadAllText(Path.Combine(staging.Folder, "BCS_Publisher_Transaction_Store.json")));
      // The position is the token under the publisher scope of the last transaction whose record
      // id is the unit's name with LOCAL_ZONE: in front.
      return (string)publisher.Last(item => (string)item["transaction"]["recordId"] == "LOCAL_ZONE:" + unit)["record"]["content"]["publisher"]["token"];
    }

    /// <summary>
    /// Reads the claim entries of a descriptor as "allow|deny value issuer".
    /// </summary>
    private static IEnumerable<string> Entries(byte[] descriptor) {
      BinaryReader reader = new BinaryReader(new MemoryStream(descriptor));
      while (reader.BaseStream.Position < descriptor.Length) {
        // Each entry is an access byte, 0 for allow, then a byte skipped here, then four strings.
        // Each string is stored as an Int32 count of UTF-16 characters followed by those
        // characters, in the order value, claim type, value type and issuer.
        string access = reader.ReadByte() == 0 ? "allow" : "deny";
        reader.ReadByte();
        string[] texts = Enumerable.Range(0, 4).Select(i => Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32() * 2))).ToArray();
        Assert.Equal(new[] { "http://aspire.sharepoint.com/acl", "http://www.w3.org/2001/XMLSchema#string" }, new[] { texts[1], texts[2] });
        yield return access + " " + texts[0] + " " + texts[3];
      }
    }
  }
}
