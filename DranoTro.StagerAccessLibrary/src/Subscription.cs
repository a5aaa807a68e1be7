/*
 * Reads a storage unit's transaction log one page at a time. FetchTransactions requests a page
 * from the start, or after a given transaction id, and returns the JSON array as a RecordArray. It
 * also moves the caller's startId to the last id on that page. Passing that startId into the next
 * call walks through the log page by page.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace DranoTro.StagerAccessLibrary
{
    public class Subscription
    {
        /// <summary>
        /// Used when startId is null or empty. It carries URL, unit name, scope and batch size.
        /// </summary>
        public const string FIRST_PAGE_REQUEST = "{0}/subscription/fetchTransactions/{1}/{2}?batchSize={3}&doContentProcessing=true";
        /// <summary>
        /// includeFirst takes bool.ToString(), so "True" or "False". For example, startId "100",
        /// batch "50" and false give
        /// "?startId=100&amp;batchSize=50&amp;includeFirst=False&amp;doContentProcessing=true".
        /// </summary>
        public const string NEXT_PAGE_REQUEST = "{0}/subscription/fetchTransactions/{1}/{2}?startId={3}&batchSize={4}&includeFirst={5}&doContentProcessing=true";

        public const string NEXT_TRANSACTION_NUM = "nextTransactionNum";
        public const string TRANSACTION_ARRAY = "transactions";
        public const string TRANSACTION_ELEMENT = "transaction";
        public const string TRANSACTION_ID = "_id";
        public const string TRANSACTION_TYPE = "type";
        public const string TRANSACTION_ADD = "ADD";
        public const string TRANSACTION_UPDATE = "UPDATE";
        public const string TRANSACTION_DELETE = "DELETE";

        public const string TRANSACTION_ENDFULLSCAN = "ENDFULLSCAN";

        public const string RECORD_ELEMENT = "record";
        public const string CONTENT_ELEMENT = "content";


        /// <summary>
        /// startId is read to choose the page and then replaced with the last transaction id of the
        /// reply. An empty reply sets it to null, so the next call asks for the first page again.
        /// If the call fails before the reply is parsed, startId is left unchanged.
        /// </summary>
        public static RecordArray FetchTransactions(Repository repository, StorageUnit storageUnit, ref string startId, string BatchSize, bool IncludeFirst)
        {
            string request = "";
            try
            {
                if (string.IsNullOrEmpty(repository.Url))
                    throw new Exception("Staging Repository URL is null or empty");

                if (string.IsNullOrEmpty(storageUnit.Name))
                    throw new Exception("Storage Unit Name is null or empty");

                if (string.IsNullOrEmpty(storageUnit.Scope))
                    throw new Exception("Storage Unit Scope is null or empty");

                if (string.IsNullOrEmpty(BatchSize))
                    throw new Exception("Batch Size is null or empty");

                //Set GET request
                if (string.IsNullOrEmpty(startId))
                    request = string.Format(FIRST_PAGE_REQUEST, repository.Url, storageUnit.Name, storageUnit.Scope, BatchSize);
                else
                    request = string.Format(NEXT_PAGE_REQUEST, repository.Url, storageUnit.Name, storageUnit.Scope, startId, BatchSize, IncludeFirst);

                using (StageConnection stageConnection = new StageConnection(repository.CertificatePath, repository.CertificatePassword))
                {
                    Stream stageResponseStream = stageConnection.executeRequest(request);
                    
                    using (StreamReader streamReader = new StreamReader(stageResponseStream))
                    {
                        using (JsonTextReader jsonTextReader = new JsonTextReader(streamReader))
                        {
                            RecordArray transactionRecordArray = new RecordArray(JArray.Load(jsonTextReader));

                            // Runs only after the whole array has been parsed.
                            startId = GetLastTransactionNum(transactionRecordArray);

                            return transactionRecordArray;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // startId here is whatever the caller passed in, since it is reassigned only on
                // success.
                string message = string.Format("Unable to Fetch Transactions. Repository: {0} - Storage Unit: {1} - Storage Unit Scope: {2} - Start ID: {3} - Batch Size: {4} - Include First {5} - Request: {6} - Message: {7}",
                    repository.Url, storageUnit.Name, storageUnit.Scope, startId, BatchSize, IncludeFirst, request, e.Message);
                throw new Exception(message, e);
            }
        }

        /// <summary>
        /// Returns null for a null array or one with no object elements. Otherwise returns the
        /// "_id" of the "transaction" object inside the last element.
        /// </summary>
        public static string GetLastTransactionNum(RecordArray transactionArray)
        {
            try
            {
                if (transactionArray != null && transactionArray.GetAllRecords().Count > 0)
                {
                    // A last element without a "transaction" object gives a null Record, and the
                    // NullReferenceException is wrapped below.
                    return transactionArray.GetLastRecord().GetRecord(TRANSACTION_ELEMENT).GetProperty(TRANSACTION_ID);
                }
                return null;
            }
            catch (Exception e)
            {
                throw new Exception("Unable to get Last Transaction Num", e);
            }
        }
    }
}
