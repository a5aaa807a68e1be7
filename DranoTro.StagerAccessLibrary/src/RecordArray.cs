/*
 * Wraps a JArray so elements can be read as Record or RecordArray by index, as a cached list of
 * all object elements, or as first and last elements.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace DranoTro.StagerAccessLibrary
{
    public class RecordArray
    {
        private readonly JArray _jsonArray;

        private List<Record> allRecords = null;

        public RecordArray(JArray contentArray)
        {
            _jsonArray = contentArray;
        }

        public RecordArray GetArray(string key)
        {
            // key must be a decimal index. Text that is not a number throws a FormatException.
            return new RecordArray(_jsonArray.Value<JArray>(int.Parse(key)));
        }

        public List<Record> GetAllRecords() {
            // The list is built on the first call and reused afterward, so it skips non-object
            // elements and ignores later changes to the array.
            if (allRecords != null) return allRecords;

            allRecords = new List<Record>();
            foreach (JObject record in _jsonArray.Children<JObject>()) {
                allRecords.Add(new Record(record));
            }

            return allRecords;                
        }

        public Record GetRecord(string key) {
            return new Record(_jsonArray.Value<JObject>(int.Parse(key)));
        }

        public Record GetLastRecord() {
            // Unlike GetAllRecords, this reads the raw last element. An element that is not an
            // object fails the cast, and an empty array yields a Record wrapping null.
            return new Record((JObject)_jsonArray.Last);
        }

        public Record GetFirstRecord() {
            return new Record((JObject)_jsonArray.First);
        }
    }
}
