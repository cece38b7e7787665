using System.Collections.Generic;
using System.IO;

namespace RALBETIX.iDAP.Azure.Services.ADLS
{
    /// <summary>
    /// Lists, downloads and uploads the files of a data lake folder
    /// </summary>
    public interface IDataLakeProvider
    {
        /// <summary>
        /// Folders are passed without a trailing slash; returned names include the folder prefix.
        /// </summary>
        IList<string> GetFiles(string container, string folder);
        BinaryReader Download(string container, string folder, string fileName);
        void Download(string container, string folder, string fileName, string localPath);
        void Upload(string container, string folder, string localPath);
    }
}
