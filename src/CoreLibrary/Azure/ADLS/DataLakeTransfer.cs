/*
 * Fixes one data lake account, container and folder at construction, so callers then upload local
 * files by path alone; each Upload passes that container and folder to the provider.
 */
using RALBETIX.iDAP.Azure.Services.ADLS;

namespace RALBETIX.iDAPv2.Azure.Services.ADLS
{
    /// <summary>
    /// Uploads local files into one data lake container and folder
    /// </summary>
    public class DataLakeTransfer
    {
        private readonly IDataLakeProvider dataLakeProvider;
        private readonly string container;
        private readonly string folder;

        public DataLakeTransfer(string accountName, string accountKey, string serviceURI, string container, string folder)
        {
            this.dataLakeProvider = new iDAPDataLakeProvider(new DataLakeCredentials(accountName, accountKey, serviceURI));
            this.container = container;
            this.folder = folder;
        }

        public void Upload(string localPath)
        {
            dataLakeProvider.Upload(container, folder, localPath);
        }
    }
}
