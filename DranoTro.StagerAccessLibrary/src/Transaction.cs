/*
 * Adds one record to a storage unit. Add builds a JSON body from caller-supplied content, policy,
 * key and version, sends it as a PUT and treats any reply message other than "OK" as a failure.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;




namespace DranoTro.StagerAccessLibrary
{
    public class Transaction
    {
        public const string ADD_REQUEST = "{0}/transaction/add/{1}/{2}";

        /// <summary>
        /// Doubled braces are literal. The content is inserted raw between braces, so it must be
        /// JSON member text without its own outer braces, for example "\"title\":\"a\"".
        /// </summary>
        public const string ADD_REQUEST_BODY = "{{ \"content\":{{ {0} }}, \"policy\": {1}, \"key\": {2}, \"version\": {3} }}";

        /// <summary>
        /// The three policy strings callers can pass to Add.
        /// </summary>
        public const string MERGE_POLICY = "merge";
        public const string NEW_POLICY = "new";
        public const string OVERWRITE_POLICY = "overwrite";

        public static void Add(Repository repository, StorageUnit storageUnit, string content, string policy, string key, long version)
        {
            try
            {
                if (string.IsNullOrEmpty(repository.Url))
                    throw new Exception("Staging Repository URL is null or empty");

                if (string.IsNullOrEmpty(storageUnit.Name))
                    throw new Exception("Storage Unit Name is null or empty");

                if (string.IsNullOrEmpty(storageUnit.Scope))
                    throw new Exception("Storage Unit Scope is null or empty");

                string request = string.Format(ADD_REQUEST, repository.Url, storageUnit.Name, storageUnit.Scope);

                // Policy and key are quoted and escaped by JsonConvert.ToString, and the key gets
                // the LOCAL_ZONE prefix. For example, policy "merge", key "7" and version 3 give
                // "policy": "merge", "key": "LOCAL_ZONE:7", "version": 3.
                string payload = string.Format(ADD_REQUEST_BODY, content, JsonConvert.ToString(policy), JsonConvert.ToString(Constants.LOCAL_ZONE + ":" + key), version.ToString());

                using (StageConnection stageConnection = new StageConnection(repository.CertificatePath, repository.CertificatePassword))
                {
                    Stream stageResponseStream = stageConnection.executeRequest(request, "PUT", payload);

                    using (StreamReader streamReader = new StreamReader(stageResponseStream))
                    {
                        using (JsonTextReader jsonTextReader = new JsonTextReader(streamReader))
                        {
                            string result = new Record(JObject.Load(jsonTextReader)).GetProperty(Constants.MESSAGE_PROPERTY);
                            // A reply without "message" makes result null, and the
                            // NullReferenceException is wrapped below like a non-OK message.
                            if (!result.Equals(Constants.OK_RESULT))
                            {
                                throw new InvalidProgramException(string.Format("Unable to add record. Message: {0}", result));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Input checks, transport errors and rejected adds all surface under this one
                // message, with the cause as the inner exception.
                throw new Exception("Unable to add record", e);
            }
        }
    }
}
