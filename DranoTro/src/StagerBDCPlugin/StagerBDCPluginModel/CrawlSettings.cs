/*
 * Plain property bag for one crawl. BatchDao reads StagingRepository, StorageUnit, BatchSize and
 * MaxBatchesToProcess from it; the other values, set by callers, are carried along without any
 * checks here.
 */
using System;

namespace DranoTro.StagerBDCPlugin.StagerBDCPluginModel
{
    public class CrawlSettings
    {
        public string RepositoryUrl { get; set; }
        public int MaxBatchesToProcess { get; set; }
        public int BatchSize { get; set; }
        public string RepositoryCertPath { get; set; }
        public string RepositoryCertPassword { get; set; }
        public string StorageUnitName { get; set; }
        public string StorageUnitScope { get; set; }
        public string ClaimsIssuer { get; set; }
        public Boolean UseFullName { get; set; }
        public StagerAccessLibrary.StorageUnit StorageUnit { get; set; }
        public StagerAccessLibrary.Repository StagingRepository { get; set; }
    }
}
