/*
 * Reads transaction batches from a staging repository's storage unit and keeps a resume point for
 * each crawled unit in a separate publisher storage unit. GetNewBatches fetches batches starting
 * at a token and hands the advanced token and include-first flag back through its ref parameters.
 * StoreLastTransactionId writes that token and flag as a record, and GetLastTransactionId reads it
 * back, creating the storage unit and seeding an empty record on first use. Every public method
 * logs and rethrows any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DranoTro.SharePoint.BDC.AspireBdo;
using DranoTro.SharePoint.BDC.LogWriter;
using DranoTro.StagerAccessLibrary;
using DranoTro.StagerBDCPlugin.StagerBDCPluginModel;

namespace DranoTro.SharePoint.BDC.AspireDal
{
    public class BatchDao  {
       /// <summary>
       /// The name of the storage unit holding the publisher transactions
       /// </summary>
       private const String BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT = "BCS_Publisher_Transaction_Store";
       /// <summary>
       /// The scope of the publisher transaction storage unit
       /// </summary>
       private const string BCS_TRANSACTION_SCOPE = "publisher";


        /// <summary>
        /// The log writer
        /// </summary>
        private readonly ILogWriter logWriter = LoggerFactory.GetLogger();

       /// <summary>
       /// Gets the new batches.
       /// </summary>
       /// <param name="crawlSettings">The crawl settings.</param>
       /// <param name="nextTransactionNum">The next transaction number.</param>
       /// <param name="includeFirstDocument">if set to <c>true</c> [include first document].</param>
       /// <returns>IList&lt;BatchBdo&gt;.</returns>
        public IList<BatchBdo> GetNewBatches(CrawlSettings crawlSettings, ref string nextTransactionNum, ref bool includeFirstDocument)
        {
            logWriter.LogInfo("Get batches from Storage Unit: {0} Scope: {1}", crawlSettings.StorageUnit.Name, crawlSettings.StorageUnit.Scope);

            try
            {
                int maxBatchCount = crawlSettings.MaxBatchesToProcess;
                int batchSize = crawlSettings.BatchSize;

                logWriter.LogInfo("Max batches to be retrieved: {0} - Batches Size: {1}", maxBatchCount, batchSize);

                IList<BatchBdo> batches = new List<BatchBdo>();

                // Each batch's StartId is the token as it was before that batch's fetch;
                // FetchTransactions advances the ref token itself.
                string startTransactionNum = nextTransactionNum;

                logWriter.LogInfo("Next transaction Id: {0}", nextTransactionNum);

                // Only this first fetch honours the caller's includeFirstDocument; every fetch in
                // the loop below passes false.
                var recordArray = Subscription.FetchTransactions(crawlSettings.StagingRepository, crawlSettings.StorageUnit, ref nextTransactionNum, batchSize.ToString(), includeFirstDocument);
                batches.Add(new BatchBdo
                {
                    RepositoryUrl = crawlSettings.StagingRepository.Url,
                    StorageUnitName = crawlSettings.StorageUnit.Name,
                    StorageUnitScope = crawlSettings.StorageUnit.Scope,
                    StartId = startTransactionNum,
                    BatchSize = batchSize.ToString(),
                    Records = recordArray.GetAllRecords()
                });

                // Runs at most maxBatchCount more times, so up to MaxBatchesToProcess + 1 batches
                // come back. For example, MaxBatchesToProcess = 2 with a token that stays
                // non-empty gives three batches, and 0 gives only the first. An empty token from
                // FetchTransactions ends the loop early.
                while (!String.IsNullOrEmpty(nextTransactionNum) && maxBatchCount > 0)
                {
                    startTransactionNum =  nextTransactionNum;

                    recordArray = Subscription.FetchTransactions(crawlSettings.StagingRepository, crawlSettings.StorageUnit, ref nextTransactionNum, batchSize.ToString(), false);
                    batches.Add(new BatchBdo
                    {
                        RepositoryUrl = crawlSettings.StagingRepository.Url,
                        StorageUnitName = crawlSettings.StorageUnit.Name,
                        StorageUnitScope = crawlSettings.StorageUnit.Scope,
                        StartId = startTransactionNum,
                        Records = recordArray.GetAllRecords()
                    });
                    maxBatchCount--;
                }
                if (String.IsNullOrEmpty(nextTransactionNum))
                {
                    // When the unit ran out, the token is rebuilt from the last record of the
                    // final fetch. If that yields null, it falls back to the token that fetch
                    // started from, so the resume point does not go back to empty after records
                    // were read.
                    nextTransactionNum = Subscription.GetLastTransactionNum(recordArray) ?? startTransactionNum;
                    logWriter.LogVerbose("GetNewBatches:Next transaction num is: {0}", nextTransactionNum);
                }
                // The record at the new token was already delivered, also when the batch limit
                // stopped the fetches, so the next crawl must not include it again.
                includeFirstDocument = false;
                return batches;
            }
            catch (Exception ex)
            {
                logWriter.LogError(ex);
                throw;
            }
        }

      /// <summary>
      /// Stores the last transaction id.
      /// </summary>
      /// <param name="crawlSettings">The crawl settings.</param>
      /// <param name="lastTransactionId">The last transaction identifier.</param>
      /// <param name="includeFirstDocument">if set to <c>true</c> [include first document].</param>
      public void StoreLastTransactionId(CrawlSettings crawlSettings, string lastTransactionId, Boolean includeFirstDocument)
      {
         try
         {
             // Creates the publisher storage unit before writing into it when no statistics come
             // back for it.
             if (Administration.GetStatistics(crawlSettings.StagingRepository, BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT) == null)
             {
                 CreateTransactionStorageUnit(crawlSettings.StagingRepository);
             }
                        
                 StorageUnit storageUnit = new StorageUnit{
                  Name=BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT,
                  Scope= BCS_TRANSACTION_SCOPE
               };


                 // Builds the record body as name/value pairs. For example, token 42 with true
                 // gives "token" : "42", "includeFirstDocument" : true. The flag is lowercased
                 // because bool.ToString gives True, and DocumentLogic reads it back with
                 // Boolean.Parse.
                 String content = String.Format("\"{0}\" : \"{1}\", \"{2}\" : {3}",
                     Constants.TOKEN,
                     lastTransactionId,
                     Constants.INCLUDE_FIRST_DOCUMENT,
                     includeFirstDocument.ToString().ToLower());

                 // Overwrites rather than appends. It passes the crawled unit's name, the same
                 // name GetLastTransactionId puts in the record id it fetches, with
                 // DateTime.Now.Ticks as the last argument.
                 Transaction.Add(crawlSettings.StagingRepository, storageUnit, content, "overwrite", crawlSettings.StorageUnit.Name, DateTime.Now.Ticks);              
         }
          catch (Exception ex)
         {
             logWriter.LogError(ex);
             throw;
         }

      }

      /// <summary>
      /// Gets the last transaction id.
      /// </summary>
      /// <param name="crawlSettings">The crawl settings.</param>
      /// <returns>StagerAccessLibrary.Record.</returns>
      public Record GetLastTransactionId(CrawlSettings crawlSettings) {
          logWriter.LogVerbose(string.Format("BatchDao.GetLastTransactionId "));
          try
          {
              // Existence is checked until it has been confirmed once for this instance. If
              // creation cannot be confirmed, the flag stays false and the next call checks again.
              if (!_storageUnitExists)
              {
                  logWriter.LogVerbose(string.Format("BatchDao.GetLastTransactionId:Verifying StorageUnit exists: {0}", BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT));
                  if (!Administration.StorageUnitExists(crawlSettings.StagingRepository, BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT))
                  {
                      CreateTransactionStorageUnit(crawlSettings.StagingRepository);
                      if (Administration.StorageUnitExists(crawlSettings.StagingRepository, BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT))
                      {
                          logWriter.LogVerbose(string.Format("BatchDao.GetLastTransactionId - StorageUnit: {0} was created", BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT));
                          _storageUnitExists = true;
                      }
                  } else _storageUnitExists = true;
              }

            StorageUnit storageUnit = new StorageUnit {
               Name = BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT,
               Scope = BCS_TRANSACTION_SCOPE
            };

            // The record id joins the local zone constant and the crawled unit's name, so each
            // crawled storage unit has its own resume record.
            String recordId = StagerAccessLibrary.Constants.LOCAL_ZONE + ":" + crawlSettings.StorageUnit.Name;

            logWriter.LogVerbose(string.Format("BatchDao.GetLastTransactionId:Getting last transaction - StorageUnit: {0} was created", BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT));
            Record record =  Access.Fetch(crawlSettings.StagingRepository, storageUnit, recordId, true);
            // On the first crawl of a unit there is no record yet. An empty token with
            // includeFirstDocument true is stored, but null is still returned, so callers fetch
            // nothing this time and find the seeded record on the next call.
            if (record == null) {
                StoreLastTransactionId(crawlSettings, string.Empty, true);
            }
            return record;
         }
         catch (Exception ex)
         {
            logWriter.LogError(ex);
            throw;
         }
      }

    private void CreateTransactionStorageUnit(Repository repository)
    {
        logWriter.LogVerbose(string.Format("BatchDao.CreateTransactionStorageUnit:Creating StorageUnit: {0}", BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT));
        Administration.Create(repository, BCS_TRANSACTION_PUBLISHER_STORAGE_UNIT);
      
    }

      /// <summary>
      /// This is instance state: each BatchDao, and so each BatchLogic, starts unverified and
      /// checks the repository on its first GetLastTransactionId.
      /// </summary>
      private bool _storageUnitExists = false;
   }
}
