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
            JArray content = _jsonArray.Value<JArray>(int.Parse(key));
            RecordArray recordArray = new RecordArray(content);

            return recordArray;
        }

        public List<Record> GetAllRecords() {
            if (allRecords != null) return allRecords;

            allRecords = new List<Record>();
            foreach (JObject record in _jsonArray.Children<JObject>()) {
                allRecords.Add(new Record(record));
            }

            return allRecords;                
        }

        public Record GetRecord(string key) {
            JObject record = _jsonArray.Value<JObject>(int.Parse(key));
            Record recordProp = new Record(record);

            return recordProp;
        }

        public Record GetLastRecord() {
            JObject record = (JObject) _jsonArray.Last;
            Record recordProp = new Record(record);

            return recordProp;
        }

        public Record GetFirstRecord() {
            JObject record = (JObject)_jsonArray.First;
            Record recordProp = new Record(record);

            return recordProp;
        }
    }
}
