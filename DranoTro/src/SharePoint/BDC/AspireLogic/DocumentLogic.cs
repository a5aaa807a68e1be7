/*
 * Turns the batches returned by BatchLogic into a per-storage-unit document cache and answers
 * crawl queries from it. GetNewDocuments and GetDeletedDocuments resume from the token record kept
 * by BatchLogic, while GetDocuments resumes from a token the caller supplies. All three load every
 * batch's documents through LoadDocumentsFromBatches and then filter the cache by Action.
 * GetDocument serves single documents from the cache, falling back to DocumentDao, and marks them
 * processed so ClearCache can drop them. Both caches are static and keyed by storage unit name, so
 * every instance shares them, and a resume point is persisted only through SaveLastTransactionId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DranoTro.SharePoint.BDC.AspireBdo;
using DranoTro.SharePoint.BDC.AspireDal;
using DranoTro.SharePoint.BDC.LogWriter;
using DranoTro.StagerBDCPlugin.StagerBDCPluginModel;

namespace DranoTro.SharePoint.BDC.AspireLogic
{
    /// <summary>
    /// The document logic implementation
    /// </summary>
    public class DocumentLogic
    {

        /// <summary>
        /// The document cache
        /// </summary>
        public  IDictionary<string, List<DocumentBdo>> documentCache
        {
            // Returns the shared static dictionary itself, so changes made through it affect every
            // DocumentLogic instance.
            get
            {
                return _documentCache;
            }
        }

        /// <summary>
        /// The batch logic
        /// </summary>
        private readonly BatchLogic batchLogic = new BatchLogic();
        /// <summary>
        /// The document dao
        /// </summary>
        private readonly DocumentDao documentDao = new DocumentDao();
        /// <summary>
        /// The log writer
        /// </summary>
        private readonly ILogWriter logWriter = LoggerFactory.GetLogger();

        
        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentLogic" /> class.
        /// </summary>
        public DocumentLogic()
        {
            logWriter.LogVerbose("DocumentLogic instance created");
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        /// <param name="storageUnitName">Name of the storage unit.</param>
        public void ClearCache(String storageUnitName)
        {
            try
            {
                logWriter.LogInfo("Clear cache for Storage Unit: {0}", storageUnitName);

                // Stays 0 when the unit has no cached documents.
                var removedCount = 0;

                if (_documentCache.ContainsKey(storageUnitName))
                {
                    // Only documents marked by GetDocument are dropped; unprocessed ones stay
                    // available for later lookups.
                    removedCount = _documentCache[storageUnitName].RemoveAll(doc => doc.DocProcessed == true);
                }

                logWriter.LogInfo("{0} Documents removed from cache", removedCount);
                
                // The whole batch-id list for the unit goes, so the next load fetches every batch
                // again, even those whose documents are still cached. The timestamp merge in
                // LoadDocumentsFromBatches then keeps one copy per Id.
                batchCache.Remove(storageUnitName);

                logWriter.LogInfo("Batch cache cleared for Storage Unit: {0}", storageUnitName);

            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a caller cannot tell a failed clear from a
                // successful one.
                logWriter.LogError("Failed to clear cache for Storage Unit: {0}", storageUnitName);
                logWriter.LogError(ex);
            }
        }

        /// <summary>
        /// Gets the deleted documents.
        /// </summary>
        /// <param name="crawlSettings">The crawl settings.</param>
        /// <param name="nextTransactionNum">The next transaction number.</param>
        /// <param name="includeFirstDocument">if set to <c>true</c> [include first document].</param>
        /// <returns>System.String[].</returns>
        public string[] GetDeletedDocuments(CrawlSettings crawlSettings, ref string nextTransactionNum, ref bool includeFirstDocument)
        {           
            logWriter.LogInfo("Get deleted documents from Storage Unit: {0} Storage Scope: {1}", crawlSettings.StorageUnit.Name, crawlSettings.StorageUnit.Scope);

            // Unlike GetNewDocuments, this method does not clear the caches first, so the result
            // also covers documents already cached for the unit.
            StagerAccessLibrary.Record transaction = batchLogic.GetLastTransactionId(crawlSettings);
            if (transaction != null)
            {
                StagerAccessLibrary.Record publisher = transaction.GetRecord(Constants.CONTENT).GetRecord(Constants.PUBLISHER);
                // The stored record overwrites the caller's ref values, and GetNewBatches then
                // advances them, so the caller receives the resume point after this fetch.
                // Boolean.Parse throws if the stored flag is not a boolean string.
                includeFirstDocument = Boolean.Parse(publisher.GetProperty(Constants.INCLUDE_FIRST_DOCUMENT));
                nextTransactionNum = publisher.GetProperty(Constants.TOKEN);
                IEnumerable<BatchBdo> batches = batchLogic.GetNewBatches(crawlSettings, ref nextTransactionNum, ref includeFirstDocument);
                
                if (batches != null && batches.Count() > 0)
                {
                    logWriter.LogInfo("Batches retrieved: {0}", GetBatchNames(batches));

                    LoadDocumentsFromBatches(crawlSettings, batches);

                    // Filters the whole cached list for the unit, not just these batches, with a
                    // case-sensitive match on delete.
                    return _documentCache[crawlSettings.StorageUnit.Name].Where(doc => doc.Action.Equals("delete")).Select(doc => doc.Id).ToArray();
                }
            }

            // GetNewBatches always returns at least one batch, so this is reached when no resume
            // record exists yet. In that case the ref values are left untouched.
            logWriter.LogVerbose("GetDeletedDocuments: Returning empty string array");
            return new string[0];

        }
        /// <summary>
        /// Saves the last transaction identifier.
        /// </summary>
        /// <param name="crawlSettings">The crawl settings.</param>
        /// <param name="lastTransactionId">The last transaction identifier.</param>
        /// <param name="includeFirstDocument">if set to <c>true</c> [include first document].</param>
        public void SaveLastTransactionId(CrawlSettings crawlSettings, string lastTransactionId, Boolean includeFirstDocument) {
            // Nothing else in this class stores the resume point, so a crawl that skips this call
            // starts from the old token next time.
            batchLogic.SaveLastTransaction(crawlSettings, lastTransactionId, includeFirstDocument);
        }

        /// <summary>
        /// Gets the document.
        /// </summary>
        /// <param name="id">The document identifier.</param>
        /// <param name="crawlSettings">The crawl settings.</param>
        /// <returns>DocumentBdo.</returns>
        /// <exception cref="System.InvalidOperationException">Document with Id: {0} is not found in Storage Unit: {1}</exception>
        public DocumentBdo GetDocument(string id, CrawlSettings crawlSettings) {

            // Looks in the unit's cache first and then in DocumentDao; a hit from DocumentDao is
            // added to the cache.
            DocumentBdo result = null;

            if (!_documentCache.ContainsKey(crawlSettings.StorageUnit.Name))
            {
                logWriter.LogWarning(String.Format("Document cache for storage unit: [{0}] is empty", crawlSettings.StorageUnit.Name));
            }
            else
            {
                logWriter.LogVerbose("Getting id:{0} from cache.  Cache for Storage Unit {1} has {2} documents",
               id,
               crawlSettings.StorageUnit.Name,
               _documentCache[crawlSettings.StorageUnit.Name].Count.ToString()
               );

                // SingleOrDefault throws if two cached documents share an Id.
                // LoadDocumentsFromBatches keeps one entry per Id, and the fallback below adds a
                // document only on a miss.
                result = _documentCache[crawlSettings.StorageUnit.Name].SingleOrDefault(doc => doc.Id.Equals(id));
            }
           
            if (result == null)
            {
                result = documentDao.GetDocument(crawlSettings.StorageUnit, crawlSettings.StagingRepository, id);
                if (result == null)
                {
                    // A document that neither the cache nor the repository has is an error, not a
                    // null result.
                    throw new InvalidOperationException(String.Format("Document with Id: {0} is not found in Storage Unit: {1}", id, crawlSettings.StorageUnit.Name));
                }
                // Creates the unit's list when the cache had none, the case the warning above
                // reports.
                if (!_documentCache.ContainsKey(crawlSettings.StorageUnit.Name))
                {
                    _documentCache.Add(crawlSettings.StorageUnit.Name, new List<DocumentBdo>());
                }
                _documentCache[crawlSettings.StorageUnit.Name].Add(result);
            }
            // Marking the document processed lets ClearCache remove it, whether it came from the
            // cache or from DocumentDao.
            result.DocProcessed = true;
            return result;
        }

      /// <summary>
      /// Gets the documents.
      /// </summary>
      /// <param name="crawlSettings">The crawl settings.</param>
      /// <param name="nextTransactionNum">The next transaction number.</param>
      /// <param name="includeFirstDocument">if set to <c>true</c> [include first document].</param>
      /// <returns>IList&lt;DocumentBdo&gt;.</returns>
        public IList<DocumentBdo> GetDocuments(CrawlSettings crawlSettings, ref string nextTransactionNum, ref bool includeFirstDocument)
        {
            logWriter.LogInfo("Get documents from Storage Unit: {0} Storage Scope: {1}", crawlSettings.StorageUnit.Name, crawlSettings.StorageUnit.Scope);

          // Clear batch ids and documents cache    
            batchCache.Remove(crawlSettings.StorageUnit.Name);
            // Both caches are emptied for the unit first, so the result reflects only the batches
            // fetched by this call.
            _documentCache.Remove(crawlSettings.StorageUnit.Name);
      
            // Here the token comes from the caller rather than the stored record, and the advanced
            // token flows back through the ref parameters.
            IEnumerable<BatchBdo> batches = batchLogic.GetNewBatches(crawlSettings, ref nextTransactionNum, ref includeFirstDocument);
                

            if (batches != null && batches.Count() > 0)
            {
                logWriter.LogInfo("Batches retrieved: {0}", GetBatchNames(batches));

                LoadDocumentsFromBatches(crawlSettings, batches);

                // Returns the documents themselves, whereas GetNewDocuments returns only their
                // Ids; actions are matched case-sensitively.
                return _documentCache[crawlSettings.StorageUnit.Name].Where(doc => doc.Action.Equals("add") || doc.Action.Equals("update")).ToArray();
            }

            return new List<DocumentBdo>();
        }

       /// <summary>
       /// Gets the new documents.
       /// </summary>
       /// <param name="crawlSettings">The crawl settings.</param>
       /// <returns>System.String[].</returns>
        public string[] GetNewDocuments(CrawlSettings crawlSettings)
      {
          logWriter.LogInfo("Get new documents from Storage Unit: {0} Storage Scope: {1}", crawlSettings.StorageUnit.Name, crawlSettings.StorageUnit.Scope);

           // Clear batch ids and documents cache    
            batchCache.Remove(crawlSettings.StorageUnit.Name);
            _documentCache.Remove(crawlSettings.StorageUnit.Name);
         
             // These are locals, so the token advanced by GetNewBatches is dropped when this
             // method returns. The stored resume point changes only through SaveLastTransactionId.
             string nextTransactionNum;
             bool includeFirstDocument;

             StagerAccessLibrary.Record transaction = batchLogic.GetLastTransactionId(crawlSettings);
             if (transaction != null)
             {
                 StagerAccessLibrary.Record publisher = transaction.GetRecord(Constants.CONTENT).GetRecord(Constants.PUBLISHER);
                 includeFirstDocument = Boolean.Parse(publisher.GetProperty(Constants.INCLUDE_FIRST_DOCUMENT));
                 nextTransactionNum = publisher.GetProperty(Constants.TOKEN);
                 IEnumerable<BatchBdo> batches = batchLogic.GetNewBatches(crawlSettings, ref nextTransactionNum, ref includeFirstDocument);
              
                 if (batches != null && batches.Count() > 0)
                 {
                     logWriter.LogInfo("Batches retrieved: {0}", GetBatchNames(batches));

                     LoadDocumentsFromBatches(crawlSettings, batches);

                     // Uses the same add/update filter as GetDocuments but returns Ids only. When
                     // no resume record exists, the empty array below is returned instead, and
                     // GetLastTransactionId has seeded one for the next call.
                     return _documentCache[crawlSettings.StorageUnit.Name].Where(doc => doc.Action.Equals("add") || doc.Action.Equals("update")).Select(doc => doc.Id).ToArray();
                 }
             }
             return new string[0];
      }

       /// <summary>
       /// The batch cache
       /// </summary>
        private static readonly IDictionary<string, List<string>> batchCache = new Dictionary<string, List<string>>();
      /// <summary>
      /// The document cache
      /// </summary>
      private static readonly IDictionary<string, List<DocumentBdo>> _documentCache = new Dictionary<string, List<DocumentBdo>>();

      /// <summary>
      /// Loads the documents from batches.
      /// </summary>
      /// <param name="crawlSettings">The crawl settings.</param>
      /// <param name="batches">The batches.</param>
      private void LoadDocumentsFromBatches(CrawlSettings crawlSettings, IEnumerable<BatchBdo> batches ) {

            logWriter.LogInfo("Loading documents to the cache for Storage Unit: {0}", crawlSettings.StorageUnit.Name);
         
            // The lock object is created for each call, so it serializes only the parallel workers
            // of this load, not separate concurrent calls that touch the shared static caches.
            object sync = new object();
            // Entries are created before the parallel loop so that workers only index the
            // dictionaries and never add keys.
            if (!_documentCache.ContainsKey(crawlSettings.StorageUnit.Name))
            {
                logWriter.LogVerbose("Add Storage Unit: {0} to the document cache", crawlSettings.StorageUnit.Name);
                _documentCache.Add(crawlSettings.StorageUnit.Name, new List<DocumentBdo>());                
            }
            if (!batchCache.ContainsKey(crawlSettings.StorageUnit.Name))
            {
                logWriter.LogVerbose("Add Storage Unit: {0} to the batch cache", crawlSettings.StorageUnit.Name);
                batchCache.Add(crawlSettings.StorageUnit.Name, new List<string>());                
            }

             // Batches are processed concurrently, so the order in which documents reach the cache
             // varies. The timestamp rule below makes the surviving copy of each Id independent of
             // that order, except on ties.
             Parallel.ForEach(batches, (BatchBdo batch) =>
               {
                   // Read under the lock but fetched outside it, so two threads can both see a
                   // batch as not loaded and both fetch it; duplicates are then resolved by
                   // timestamp below.
                   bool batchLoaded;
                   lock (sync) batchLoaded = batchCache[crawlSettings.StorageUnit.Name].Contains(batch.GetBatchId());
                   if (batchLoaded)
                   {
                       logWriter.LogVerbose("Documents are already loaded from batch: {0}", batch.GetBatchName());
                   }
                   else
                   {
                      
                       // The fetch runs outside the lock so batches download in parallel.
                       IList<DocumentBdo> documentsInBatch = documentDao.GetDocuments(batch);
                       // An empty batch is not recorded in the batch cache, so a later load
                       // fetches it again.
                       if (documentsInBatch.Count == 0)
                       {
                           logWriter.LogWarning("No documents retrieved from batch: {0}", batch.GetBatchName());
                       }
                       else
                       {
                           lock (sync)
                           {
                               logWriter.LogVerbose("{0} Documents retrieved  from batch: {1}", documentsInBatch.Count, batch.GetBatchName());
                               // The batch id is recorded and its documents merged under the same
                               // lock.
                               batchCache[crawlSettings.StorageUnit.Name].Add(batch.GetBatchId());
                                  foreach (DocumentBdo batchDocument in documentsInBatch)
                                  {
                                      //check for a copy
                                      DocumentBdo copy = _documentCache[crawlSettings.StorageUnit.Name].SingleOrDefault(doc => doc.Id.Equals(batchDocument.Id));
                                      // Worked example: with a cached copy at timestamp 100 and an
                                      // incoming one at 120, the cached copy is replaced; with an
                                      // incoming 100 or 90, the cached copy stays. With equal
                                      // timestamps, whichever batch was merged first wins.
                                      if (copy != null)
                                      {
                                          //compare transaction timestamp - if cached document transaction timestamp is less than the new one
                                          //remove the cached document and add a new one
                                          //if the cached document transaction timestamp is equal or greater then the new one skip it
                                          if (copy.TransactionTimestamp < batchDocument.TransactionTimestamp)
                                          {
                                              // The newer copy is appended, so it moves to the end
                                              // of the list, and the cached copy's DocProcessed
                                              // mark is not carried over.
                                              _documentCache[crawlSettings.StorageUnit.Name].Remove(copy);
                                              logWriter.LogVerbose("Obsolete document: {0} of batch: {1} removed from the cache", copy.Id, copy.BatchName);
                                              _documentCache[crawlSettings.StorageUnit.Name].Add(batchDocument);
                                              logWriter.LogVerbose("New document: {0} of batch: {1} added to the cache", batchDocument.Id, batchDocument.BatchName);

                                          }
                                          else logWriter.LogVerbose("Skip adding obsolete document: {0} of batch: {1} since new copy is available in the cache", batchDocument.Id, batchDocument.BatchName);
                                      }
                                      else 
                                      {
                                          _documentCache[crawlSettings.StorageUnit.Name].Add(batchDocument);
                                          logWriter.LogVerbose("New document: {0} of batch: {1} added to the cache", batchDocument.Id, batch.GetBatchName());
                                      }
                                  } //end foreach
                           } // end lock

                       }
                   }

               });
        }

      /// <summary>
      /// Gets the name of the batches.
      /// </summary>
      /// <param name="batches">The batches.</param>
      /// <returns>System.String.</returns>
      private string GetBatchNames(IEnumerable<BatchBdo> batches) {
          // Joins batch names with a comma and a space, for example A, B, C; an empty sequence
          // gives an empty string. This class uses the result only in log messages.
          string names = "";
          foreach (BatchBdo batch in batches)
          {
              names += ((names.Length>0)?", ":"")+batch.GetBatchName();
          }

          return names;
      }
    }
}
