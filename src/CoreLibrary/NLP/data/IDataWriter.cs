using System.Collections.Generic;

namespace RALBETIX.iDAPv2.Core.Library.Data
{
    /// <summary>
    /// Writes records (column name to value) to a file
    /// </summary>
    public interface IDataWriter
    {
        /// <summary>
        /// The records should share the same keys, since these become the file's columns.
        /// </summary>
        void Write(string filePath, IList<Dictionary<string, string>> records);
    }
}
