using System;
using System.Collections.Generic;
using System.Linq;
using DranoTro.SharePoint.BDC.AspireBdo;
using DranoTro.SharePoint.BDC.AspireDal;
using DranoTro.SharePoint.BDC.LogWriter;
using DranoTro.StagerBDCPlugin.StagerBDCPluginModel;

namespace DranoTro.SharePoint.BDC.AspireLogic
{
    /// <summary>
    /// Thin wrapper over BatchDao that adds logging around fetching batches and reading or storing
    /// the saved transaction position.
    /// </summary>
    public class BatchLogic
    {        
        /// <summary>
        /// The batch dao
        /// </summary>
        private readonly BatchDao batchDao = new BatchDao();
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
       /// <returns>IEnumerable&lt;BatchBdo&gt;.</returns>
        public IEnumerable<BatchBdo> GetNewBatches(CrawlSettings crawlSettings, ref string nextTransactionNum, ref bool includeFirstDocument) {
          
            logWriter.LogInfo("Get new batches from Storage Unit: {0} Storage Scope: {1}", crawlSettings.StorageUnit.Name, crawlSettings.StorageUnit.Scope);

            // Both ref values are updated by the DAO, so the caller's copies come back advanced to
            // where the next crawl should resume.
            IList<BatchBdo> batches = batchDao.GetNewBatches(crawlSettings, ref nextTransactionNum, ref includeFirstDocument);

            // Count is read on the returned list, so a null result from the DAO would throw here.
            logWriter.LogInfo("{0} New batches found for Storage Unit: {1}", batches.Count, crawlSettings.StorageUnit.Name);

            return  batches;
        }

       /// <summary>
       /// Saves the last transaction.
       /// </summary>
       /// <param name="crawlSettings">The crawl settings.</param>
       /// <param name="lastTransactionId">The last transaction id.</param>
       /// <param name="includeFirstDocument">if set to <c>true</c> [include first document].</param>
        public void SaveLastTransaction(CrawlSettings crawlSettings, string lastTransactionId, bool includeFirstDocument) {

            logWriter.LogInfo("Storing last transaction Id [{0}] for Storage Unit: {1} Scope: {2}", 
                lastTransactionId,
                crawlSettings.StorageUnit.Name,
                crawlSettings.StorageUnit.Scope);

            // The includeFirstDocument flag is stored with the token so the next crawl knows
            // whether the record at that token was already delivered.
            batchDao.StoreLastTransactionId(crawlSettings, lastTransactionId, includeFirstDocument);

            logWriter.LogVerbose("Finished Storing");

        }

        /// <summary>
        /// Gets the last transaction id.
        /// </summary>
        /// <param name="crawlSettings">The crawl settings.</param>
        /// <returns>StagerAccessLibrary.Record.</returns>
        public StagerAccessLibrary.Record GetLastTransactionId(CrawlSettings crawlSettings) {
            // May return null when no position was stored yet; the DAO then writes an empty token
            // so the next call finds a record.
            return batchDao.GetLastTransactionId(crawlSettings);
        }

    }
}
