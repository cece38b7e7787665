using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using RALBETIX.iDAP.Azure.Services.ADLS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RALBETIX.iDAPv2.Azure.Services.ADLS
{
    /// <summary>
    /// Azure data lake provider on the blob endpoint, which data lake (hierarchical namespace) accounts answer too:
    /// the container is the file system and the folder the prefix of the file names
    /// </summary>
    public class iDAPDataLakeProvider : IDataLakeProvider
    {
        private readonly BlobServiceClient serviceClient;

        public iDAPDataLakeProvider(DataLakeCredentials credentials)
        {
            // Shared key authentication: the account name must belong to the account behind
            // ServiceURI. A null or relative ServiceURI throws here.
            serviceClient = new BlobServiceClient(new Uri(credentials.ServiceURI), new StorageSharedKeyCredential(credentials.AccountName, credentials.AccountKey));
        }

        /// <summary>
        /// Returns the paths (folder/name) of the files in the folder
        /// </summary>
        public IList<string> GetFiles(string container, string folder)
        {
            // Delimiter with prefix lists only the folder's direct files. Subfolders come back as
            // prefixes, which IsBlob filters out. For folder "raw" the names look like
            // "raw/a.parquet".
            return serviceClient.GetBlobContainerClient(container).GetBlobsByHierarchy(new GetBlobsByHierarchyOptions() { Delimiter = "/", Prefix = folder + "/" })
                .Where(item => item.IsBlob).Select(item => item.Blob.Name).ToList();
        }

        /// <summary>
        /// Returns a reader over the file's contents
        /// </summary>
        public BinaryReader Download(string container, string folder, string fileName)
        {
            // The whole file is buffered in memory first; Position is reset so reading starts at
            // the first byte.
            var stream = new MemoryStream();
            GetFile(container, folder, fileName).DownloadTo(stream);
            stream.Position = 0;
            return new BinaryReader(stream);
        }

        /// <summary>
        /// Downloads the file to the local path
        /// </summary>
        public void Download(string container, string folder, string fileName, string localPath)
        {
            GetFile(container, folder, fileName).DownloadTo(localPath);
        }

        /// <summary>
        /// Uploads the local file into the folder, under its own name, creating the container where it is missing
        /// </summary>
        public void Upload(string container, string folder, string localPath)
        {
            // Creating the container first lets the first upload into a new container succeed. The
            // true overwrites a file of the same name.
            serviceClient.GetBlobContainerClient(container).CreateIfNotExists();
            GetFile(container, folder, Path.GetFileName(localPath)).Upload(localPath, true);
        }

        private BlobClient GetFile(string container, string folder, string fileName)
        {
            // For folder "raw" and file "a.csv" the blob name is "raw/a.csv".
            return serviceClient.GetBlobContainerClient(container).GetBlobClient($"{folder}/{fileName}");
        }
    }
}
