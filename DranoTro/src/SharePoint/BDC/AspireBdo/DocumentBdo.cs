using System;
using System.Collections.Generic;

namespace DranoTro.SharePoint.BDC.AspireBdo
{
    /// <summary>
    /// Holds the fields of one crawled document that the indexing connector needs.
    /// </summary>
    public class DocumentBdo
    {
        /// <summary>
        /// Gets or sets the action.
        /// </summary>
        /// <value>
        /// The action.
        /// </value>
        public string Action { get; set; }

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        /// <value>
        /// The content.
        /// </value>
        public string Content { get; set; }

        /// <summary>
        /// Gets or sets the crawled properties.
        /// </summary>
        /// <value>
        /// The crawled properties.
        /// </value>
        public IDictionary<string, List<string>> CrawledProperties { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the last modified time.
        /// </summary>
        /// <value>
        /// The last modified time.
        /// </value>
        public DateTime LastModifiedTime { get; set; }

        /// <summary>
        /// Gets or sets the document acls.
        /// </summary>
        /// <value>
        /// The document acls.
        /// </value>
        public IDictionary<string, bool> DocumentAcls { get; set; }

        /// <summary>
        /// Gets or sets the url.
        /// </summary>
        /// <value>
        /// The url.
        /// </value>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the security type.
        /// </summary>
        /// <value>
        /// The security type.
        /// </value>
        public string SecurityType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [user full name].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [user full name]; otherwise, <c>false</c>.
        /// </value>
        public bool UseFullName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is document processed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is document processed; otherwise, <c>false</c>.
        /// </value>
        public Boolean DocProcessed { get; set; }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        public DateTime TransactionTimestamp { get; set; }

        /// <summary>
        /// Holds the descriptive batch name, or null outside a batch.
        /// </summary>
        public string BatchName { get; set; }

        /// <summary>
        /// Holds the staged transaction "_id", or null outside a batch.
        /// </summary>
        public string TransactionId { get; set; }

    }
}
