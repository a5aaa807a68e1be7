namespace DranoTro.StagerBDCPlugin.StagerBDCPluginModel
{
    /// <summary>
    /// Interface identifier for the crawled property object
    /// </summary>
    public class CrawledProperty
    {
        /// <summary>
        ///  Get and set the name of the property
        /// </summary>
        public string PropertyName { get; set; }

        /// <summary>
        /// Get and set the value of the property
        /// </summary>
        public object PropertyValue { get; set; }
    }
}
