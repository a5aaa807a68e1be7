/*
 * Describes a batch of staged records taken from one repository storage unit, and derives from it
 * a readable name and a stable identifier. Only the five descriptive string properties feed the
 * name and id; Records and BatchProcessed do not.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using DranoTro.StagerAccessLibrary;

namespace DranoTro.SharePoint.BDC.AspireBdo
{
    public class BatchBdo
    {
        public string RepositoryUrl { get; set; }
        public string StorageUnitName { get; set; }
        public string StorageUnitScope { get; set; }
        public string StartId { get; set; }
        public string BatchSize { get; set; }
        public List<Record> Records { get; set; }
        public Boolean BatchProcessed { get; set; } // set to true when the batch is successfully processed (and, therefore, can be deleted from the queue)

        public string GetBatchName()
        {
            return string.Format("Respository: {0} - Storage Unit Name {1} - Storage Unit Scope {2} - Start ID: {3} - Batch Size: {4}", RepositoryUrl, StorageUnitName, StorageUnitScope, StartId, BatchSize);
        }

        /// <summary>
        /// Hashes the ASCII bytes of GetBatchName with MD5 and writes each of the 16 bytes as two
        /// uppercase hex digits, giving a 32-character id that is equal for batches with equal
        /// descriptive properties.
        /// </summary>
        public string GetBatchId()
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(GetBatchName());
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder hashedValue = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                hashedValue.Append(hash[i].ToString("X2"));
            }
            return hashedValue.ToString();
        }
    }
}
