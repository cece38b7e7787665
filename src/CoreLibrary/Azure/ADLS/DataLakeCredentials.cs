namespace RALBETIX.iDAPv2.Azure.Services.ADLS
{
    /// <summary>
    /// The storage account name, key and service uri of an azure data lake
    /// </summary>
    public class DataLakeCredentials
    {
        public string AccountName { get; set; }
        public string AccountKey { get; set; }
        public string ServiceURI { get; set; }

        /// <summary>
        /// Holds the values as given; nothing is checked here, so a null ServiceURI fails only when
        /// a provider is built from it.
        /// </summary>
        public DataLakeCredentials(string accountName, string accountKey, string serviceURI)
        {
            AccountName = accountName;
            AccountKey = accountKey;
            ServiceURI = serviceURI;
        }
    }
}
