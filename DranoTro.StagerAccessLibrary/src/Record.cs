/*
 * Read-only views over a JObject. Record returns a string property, a nested object or array, or a
 * flat list of name/value pairs. Nested values are wrapped again in Record or RecordArray, so
 * callers step through a reply without touching JSON types. Missing and empty values come back as
 * null rather than throwing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace DranoTro.StagerAccessLibrary
{
    public class Record
    {
        private readonly JObject _jsonObject;

        public Record(JObject content)
        {
            _jsonObject = content;
        }

        public string GetProperty(string key)
        {
            // A missing key gives null. Numbers and booleans are converted to their string form.
            return _jsonObject.Value<string>(key);
        }

        public RecordArray GetArray(string key)
        {
            JToken array = _jsonObject.GetValue(key);
            // HasValues is false for an empty array and for any primitive value. Either case
            // returns null, just as a missing key does.
            if (array != null && array.HasValues)
            {
                return new RecordArray(_jsonObject.Value<JArray>(key));
            }
            return null;
        }

        public Record GetRecord(string key)
        {
            // Returns null for a missing key, an empty object and a primitive value, since none of
            // these has child tokens.
            if (_jsonObject.GetValue(key) != null && _jsonObject.GetValue(key).HasValues)
            {
                return new Record(_jsonObject.Value<JObject>(key));
            }
            return null;
        }

        public IEnumerable<RecordProperty> GetProperties()
        {
            // Guards a Record built around null, which RecordArray's first and last accessors can
            // produce for an empty array.
            if (null == _jsonObject)
            {
                return null;
            }

            IEnumerable<JProperty> properties = _jsonObject.Children<JProperty>();
            List<RecordProperty> recordProperties = new List<RecordProperty>();
            foreach (JProperty property in properties)
            {
                // Only primitive values and arrays are flattened. Nested objects and JSON nulls
                // add nothing. For example, {"a":"x","tags":["p","q"],"o":{}} gives (a,x),
                // (tags,p) and (tags,q).
                if (property.Value.Type.Equals(JTokenType.String) || property.Value.Type.Equals(JTokenType.Date) || 
                    property.Value.Type.Equals(JTokenType.Boolean) || property.Value.Type.Equals(JTokenType.Integer) ||
                    property.Value.Type.Equals(JTokenType.Float))
                {
                    recordProperties.Add(new RecordProperty { Name = property.Name, Value = property.Value.ToObject<string>() });
                }
                else if (property.Value.Type.Equals(JTokenType.Array))
                {
                    // A repeated field holds its values in an array: each is one property of its name.
                    foreach (JValue value in property.Value.Children<JValue>())
                    {
                        recordProperties.Add(new RecordProperty { Name = property.Name, Value = value.ToObject<string>() });
                    }
                }
            }
            return recordProperties;
        }
    }
}
