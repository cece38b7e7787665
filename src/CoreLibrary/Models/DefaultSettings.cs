namespace RALBETIX.iDAPv2.Core.Library.Models
{
    /// <summary>
    /// The data lake location, storage account and spaCy service used where an item names none
    /// </summary>
    public class DefaultSettings
    {
        /// <summary>
        /// Container and Folder fill an item's empty location. The storage values are used for
        /// every item.
        /// </summary>
        public string Container { get; set; }
        public string Folder { get; set; }
        public string StorageServiceURI { get; set; }
        public string StorageAccount { get; set; }
        public string StorageAccountKey { get; set; }
        public string SpacyEndPointURL { get; set; }
    }
}
