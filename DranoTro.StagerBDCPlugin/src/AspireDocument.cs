using System;

namespace DranoTro.StagerBDCPlugin.StagerBDCPluginModel
{
    /// <summary>
    /// Interface identifier for the document object just as DocumentID prop name
    /// </summary>
    public class AspireDocument
    {
        /// <summary>
        /// Get and set the document content
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Get and set the document CrawledProperty[]
        /// </summary>
        public CrawledProperty[] CrawledProperties { get; set; }

        /// <summary>
        /// Get and set the document identifier
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// Get and set the document last modified date
        /// </summary>
        public DateTime LastModifiedTime { get; set; }

        /// <summary>
        /// Get and set the document security descripter
        /// </summary>
        public byte[] SecurityDescriptor { get; set; }

        /// <summary>
        /// Get and set UsesPluggableAuth
        /// </summary>
        public bool UsesPluggableAuth { get; set; }

        /// <summary>
        /// Get and set the document meta description
        /// </summary>
        public string docaclmeta { get; set; }

        /// <summary>
        /// Get and set the document url
        /// </summary>
        public string Url { get; set; }
    }
}
