// Stand-in for the staging repository server: a small HTTP server that answers the requests of the
// access library (DranoTro.StagerAccessLibrary). Each storage unit is one JSON file of its
// transactions in the data folder, read on each request and written after each change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StagingRepository {
  public static class Program {
    public const string DefaultUrl = "http://localhost:50507/stager";

    public static void Main(string[] args) {
      Stubs.Listener.Run(args, "Usage: StagingRepository.exe DATA_FOLDER [BASE_URL]", DefaultUrl, Start);
    }

    /// <summary>
    /// Starts answering under url; close the returned listener to end.
    /// </summary>
    public static HttpListener Start(string url, string folder) {
      string basePath = new Uri(url).AbsolutePath.TrimEnd('/');
      return Stubs.Listener.Start(url, context => Answer(context, basePath, folder));
    }

    private static void Answer(HttpListenerContext context, string basePath, string folder) {
      string[] parts = context.Request.Url.AbsolutePath.Substring(basePath.Length)
        .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
      HttpStatusCode status = HttpStatusCode.OK;
      JToken answer = null;
      try {
        switch (parts.Length > 2 ? parts[0] + "/" + parts[1] : string.Join("/", parts)) {
          case "admin/list":
            answer = new JArray(Directory.GetFiles(folder, "*.json").Select(file => new JObject { { "name", Path.GetFileNameWithoutExtension(file) } }));
            break;
          case "admin/getStatistics":
            if (File.Exists(UnitFile(folder, parts[2]))) {
              answer = new JObject { { "name", parts[2] }, { "transactions", ReadUnit(folder, parts[2]).Count } };
            } else {
              status = HttpStatusCode.NotFound;
            }
            break;
          case "admin/create":
            if (!File.Exists(UnitFile(folder, parts[2]))) {
              WriteUnit(folder, parts[2], new List<JObject>());
            }
            answer = new JObject { { "message", "OK" } };
            break;
          case "transaction/add":
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            AddTransaction(folder, parts[2], parts[3], (JObject)Parse(body));
            answer = new JObject { { "message", "OK" } };
            break;
          case "access/fetch":
            answer = FetchRecord(ReadUnit(folder, parts[2]), parts[3]);
            status = answer == null ? HttpStatusCode.BadRequest : status;
            break;
          case "subscription/fetchTransactions":
            string startId = context.Request.QueryString["startId"];
            bool includeFirst = bool.Parse(context.Request.QueryString["includeFirst"] ?? "false");
            answer = FetchTransactions(ReadUnit(folder, parts[2]), startId, includeFirst, int.Parse(context.Request.QueryString["batchSize"]));
            break;
          default:
            status = HttpStatusCode.NotFound;
            break;
        }
      } catch (Exception e) {
        status = HttpStatusCode.InternalServerError;
        answer = new JObject { { "message", e.Message } };
      }
      context.Response.StatusCode = (int)status;
      context.Response.ContentType = "application/json";
      byte[] bytes = Encoding.UTF8.GetBytes(answer == null ? string.Empty : answer.ToString(Formatting.None));
      context.Response.OutputStream.Write(bytes, 0, bytes.Length);
      context.Response.Close();
    }

    /// <summary>
    /// Appends an ADD for a new key or an UPDATE for a known one; its record is the body's content
    /// under the scope, and replaces the key's earlier record.
    /// </summary>
    private static void AddTransaction(string folder, string unit, string scope, JObject body) {
      List<JObject> transactions = ReadUnit(folder, unit);
      string key = (string)body["key"];
      long lastId = transactions.Select(item => long.Parse((string)item["transaction"]["_id"])).DefaultIfEmpty(0).Max();
      transactions.Add(new JObject {
        { "transaction", new JObject {
          { "_id", (lastId + 1).ToString() },
          { "type", transactions.Any(item => key == (string)item["transaction"]["recordId"]) ? "UPDATE" : "ADD" },
          { "recordId", key },
          { "timestamp", DateTime.UtcNow.ToString("o") } } },
        { "record", new JObject { { "content", new JObject { { scope, body["content"] } } } } }
      });
      WriteUnit(folder, unit, transactions);
    }

    /// <summary>
    /// The latest record of the id, or null where there is none or it was deleted.
    /// </summary>
    private static JToken FetchRecord(List<JObject> transactions, string id) {
      JObject last = transactions.LastOrDefault(item => id == (string)item["transaction"]["recordId"]);
      return last == null || (string)last["transaction"]["type"] == "DELETE" ? null : last["record"];
    }

    /// <summary>
    /// batchSize transactions from the first, or from startId on, startId itself only when
    /// includeFirst is true.
    /// </summary>
    private static JArray FetchTransactions(List<JObject> transactions, string startId, bool includeFirst, int batchSize) {
      int start = 0;
      if (!string.IsNullOrEmpty(startId)) {
        int index = transactions.FindIndex(item => startId == (string)item["transaction"]["_id"]);
        if (index < 0) {
          return new JArray();
        }
        start = includeFirst ? index : index + 1;
      }
      return new JArray(transactions.Skip(start).Take(batchSize));
    }

    private static string UnitFile(string folder, string unit) {
      return Path.Combine(folder, unit + ".json");
    }

    private static List<JObject> ReadUnit(string folder, string unit) {
      string file = UnitFile(folder, unit);
      return File.Exists(file) ? ((JArray)Parse(File.ReadAllText(file))).Cast<JObject>().ToList() : new List<JObject>();
    }

    private static void WriteUnit(string folder, string unit, List<JObject> transactions) {
      File.WriteAllText(UnitFile(folder, unit), new JArray(transactions).ToString());
    }

    /// <summary>
    /// Dates stay text, as they were written.
    /// </summary>
    private static JToken Parse(string json) {
      using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None }) {
        return JToken.ReadFrom(reader);
      }
    }
  }
}
