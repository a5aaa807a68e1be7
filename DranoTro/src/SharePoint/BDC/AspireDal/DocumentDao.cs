/*
 * Reads staged records through the stager access library and turns them into DocumentBdo objects.
 * GetDocument fetches one record by id and maps it as an "add". GetDocuments maps every
 * transaction bundle of a batch in parallel, skips ENDFULLSCAN transactions, and adds each result
 * to one shared list under a lock. Mapping takes the storage-scope part of the record's content:
 * known fields become properties, other fields become crawled properties, and the ACL entries
 * become a name-to-access map.
 */
using System;
using System.Collections.Generic;
using DranoTro.StagerAccessLibrary;
using DranoTro.SharePoint.BDC.AspireBdo;
using DranoTro.SharePoint.BDC.LogWriter;
using System.Threading.Tasks;

namespace DranoTro.SharePoint.BDC.AspireDal
{
    public class DocumentDao
    {
        public const string SECURITY_TYPE_PUBLIC = "public";

        public const string SECURITY_TYPE_WINDOWS = "windows";

        readonly ILogWriter logWriter = LoggerFactory.GetLogger();

        /// <summary>
        /// Serialises Add calls on the shared result list, because the parallel loop in
        /// GetDocuments runs ProcessTransaction on several threads at once.
        /// </summary>
        readonly object stageLock = new object();

        #region Public methods

        public DocumentBdo GetDocument(StorageUnit storageUnit, Repository repository, string documentId)
        {
            logWriter.LogInfo("Get document '{0}' from repository", documentId);

            Record documentRecord = Access.Fetch(repository, storageUnit, documentId);

            // A direct fetch has no transaction, so the timestamp is DateTime.MaxValue and the
            // batch name and transaction id stay null.
            return RecordToDocument(storageUnit.Scope, documentId, documentRecord, "add", DateTime.MaxValue, null, null);
        }

        public IList<DocumentBdo> GetDocuments(BatchBdo batch)
        {
            logWriter.LogInfo("DocumentDao.GetDocuments-Get documents from batch: {0}", batch.GetBatchName());            

            IList<DocumentBdo> documentBdos = new List<DocumentBdo>();

            try
            {
                // Results are added as bundles finish, so the list order need not match the order
                // of batch.Records.
                Parallel.ForEach(batch.Records, transactionBundle => this.ProcessTransaction(transactionBundle, batch, documentBdos));
            }
            catch (AggregateException e)
            {
                foreach (var exception in e.InnerExceptions)
                {
                    logWriter.LogError(exception.ToString());
                }
            }
            
            return documentBdos;
        }

        #endregion

        #region Private methods

        private DocumentBdo RecordToDocument(string storageScope, string documentId, Record documentRecord, string action, DateTime timestamp, string batchName, string transactionId)
        {
            DocumentBdo documentBdo = new DocumentBdo
            {
                Id = documentId,
                TransactionId = transactionId,
                Action = action,
                TransactionTimestamp = timestamp,
                BatchName = batchName
            };

            // With no record, the document carries only transaction metadata; SecurityType,
            // CrawledProperties and DocumentAcls stay null.
            if (documentRecord != null)
            {
                Record content = documentRecord.GetRecord("content").GetRecord(storageScope);

                ProcessFields(documentBdo, content.GetRecord("fields"));

                // A document without a claim_issuer field is treated as public.
                if (String.IsNullOrEmpty(documentBdo.SecurityType))
                {
                    documentBdo.SecurityType = SECURITY_TYPE_PUBLIC;
                }

                // Must run after ProcessFields, because ACL name building reads the UseFullName
                // flag that the fields set.
                ProcessAcls(documentBdo, content.GetArray("acls"));
            }
            return documentBdo;
        }

        private void ProcessFields(DocumentBdo documentBdo, Record recordFields)
        {
            documentBdo.CrawledProperties = new Dictionary<string, List<string>>();

            if (recordFields != null && recordFields.GetProperties() != null)
            {
                foreach (RecordProperty contentField in recordFields.GetProperties())
                {
                    switch (contentField.Name)
                    {
                        // Default mappings
                        case "last_modified":
                            // If parsing fails, the error is logged and LastModifiedTime keeps its
                            // default value. Convert.ToDateTime uses the current culture, and
                            // ToUniversalTime treats a value without a kind as local time.
                            try
                            {
                                // Sharepoint Time will be in UTC
                                documentBdo.LastModifiedTime = Convert.ToDateTime(contentField.Value).ToUniversalTime();
                            }
                            catch (Exception e)
                            {
                                logWriter.LogError("last_modified field error - document:{0} valueFromDoc:{1} error:{2}", recordFields.GetProperty("id"), contentField.Value, e.ToString());
                            }
                            break;
                        case "displayUrl":
                            documentBdo.Url = contentField.Value;
                            break;
                        case "text":
                            documentBdo.Content = contentField.Value;
                            break;
                        case "claim_issuer":
                            documentBdo.SecurityType = contentField.Value;
                            break;
                        case "use_full_name":
                            // Boolean.Parse accepts only "true" or "false" in any letter case. Any
                            // other value throws, and this switch does not catch it.
                            documentBdo.UseFullName = Boolean.Parse(contentField.Value);
                            break;
                        default:
                            if (documentBdo.CrawledProperties == null)
                            {
                                documentBdo.CrawledProperties = new Dictionary<string, List<string>>();
                            }

                            String key = contentField.Name;
                            String value = contentField.Value;

                            // A field name that repeats collects all its values in order; two
                            // "author" fields "a" and "b" give ["a", "b"].
                            if (documentBdo.CrawledProperties.ContainsKey(key))
                            {
                                documentBdo.CrawledProperties[key].Add(value);
                            }
                            else
                            {
                                documentBdo.CrawledProperties.Add(key, new List<string>() { value });
                            }
                            break;
                    }
                }
            }
        }
        private void ProcessAcls(DocumentBdo documentBdo, RecordArray recordAcls)
        {
            documentBdo.DocumentAcls = new Dictionary<string, bool>();
            if (recordAcls != null)
            {
                foreach (Record acl in recordAcls.GetAllRecords())
                {
                    string name = acl.GetProperty("name");

                    //Handle Windows shares use-case here
                    if (documentBdo.UseFullName)
                    {
                        // Check for FullName in ACLs
                        string fullName = acl.GetProperty("fullname");
                        if (!String.IsNullOrEmpty(fullName))
                        {
                            name = fullName;
                        }
                        else
                        {
                            // Fetch the domain to construct user name
                            string domain = acl.GetProperty("domain");

                            if (!String.IsNullOrEmpty(domain) && name != null)
                            {
                                // Use username Format - domain/username
                                name = String.Format("{0}\\{1}", domain, name);
                            }
                        }

                    }

                    // An entry with no resolvable name is skipped.
                    if (name != null)
                    {
                        // Only the exact, case-sensitive value "allow" grants access; "Allow" or
                        // any other value maps to false.
                        bool access = acl.GetProperty("access").Equals("allow", StringComparison.InvariantCulture);
                        // The indexer overwrites earlier entries, so the last ACL entry for a name
                        // decides that name's access.
                        documentBdo.DocumentAcls[name] = access;
                    }
                }
            }
        }

        private void ProcessTransaction(Record transactionBundle, BatchBdo batch, IList<DocumentBdo> documentBdos)
        {
            if (!IgnoreTransactionType(transactionBundle.GetRecord("transaction")))
            {
                Record doc = null;
                Record transaction = null;

                try
                {
                    doc = transactionBundle.GetRecord("record");
                    transaction = transactionBundle.GetRecord("transaction");

                    // The transaction type is lowercased for Action, and the timestamp is parsed
                    // and converted to UTC.
                    DocumentBdo documentBdo = this.RecordToDocument(batch.StorageUnitScope, transaction.GetProperty("recordId"), doc, transaction.GetProperty("type").ToLower(), Convert.ToDateTime(transaction.GetProperty("timestamp")).ToUniversalTime(), batch.GetBatchName(), transaction.GetProperty("_id"));
                        lock (stageLock)
                        {
                            //Add the document to the list
                            documentBdos.Add(documentBdo);
                            logWriter.LogVerbose("Document read successfully: {0} from batch: {1}", documentBdo.Id, documentBdo.BatchName);
                        }
                   

            }
            catch (NullReferenceException e)
            {
                // A missing record or content is thrown; any other null reference, such as a
                // missing scope sub-record, is logged and the document is dropped.
                if (doc == null || null == doc.GetRecord("content"))
                { 
                    // A missing record or content is rethrown as a general Exception; inside
                    // GetDocuments it ends up in the logged AggregateException.
                    throw new Exception(string.Format("Content not found for transaction {0}", transaction.GetProperty("_id")), e);
                }
                logWriter.LogError("Document of transaction {0} not read: {1}", transaction.GetProperty("_id"), e.ToString());
            }
        }

        }
        /// <summary>
        /// The comparison is exact and case-sensitive, so only "ENDFULLSCAN" is ignored and every
        /// other type is mapped.
        /// </summary>
        private bool IgnoreTransactionType(Record transaction)
        {
            // Ignore ENDFULLSCAN as a Transaction
            if (transaction.GetProperty("type").Equals("ENDFULLSCAN")) return true;
            else return false;
        }

        #endregion
    }
}
