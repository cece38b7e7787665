using System.Collections.Generic;

namespace RALBETIX.iDAPv2.Core.Library.Models
{
    /// <summary>
    /// The answer of the storage account's listKeys management call
    /// </summary>
    public class StorageKey
    {
        /// <summary>
        /// The lowercase names match the JSON answer under case-sensitive deserialization.
        /// </summary>
        public List<StorageAccountKey> keys { get; set; }
    }

    public class StorageAccountKey
    {
        public string value { get; set; }
    }
}
