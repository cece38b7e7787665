using System;
using System.IO;
using System.Net.Http;


namespace RALBETIX.iDAPv2.Core.Library
{
    /// <summary>
    /// Download the file from the given file uri
    /// </summary>
    public class DownloadService
    {
        public DownloadService() { }

        public bool Download(string apiURL, string destinationFilePath)
        {
            // needed for downloading from URL and storing to local file
            try
            {
                // UriBuilder adds an http scheme when apiURL has none.
                var cUri = new UriBuilder(apiURL);

                // open the client to the Internet resource
                var http = new HttpClient();
                // The whole response is held in memory before the file is created. A non-success
                // status throws and is reported as false.
                var memStream = new MemoryStream(http.GetByteArrayAsync(cUri.Uri).Result);

                //write to the local file system as an object
                FileStream stream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write);

                //use WriteTo to copy into the stream destination
                memStream.WriteTo(stream);

                //Close the filestream
                stream.Close();

                //close the memory stream
                memStream.Close();
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the response to the file in 4096-byte chunks instead of buffering all of it. The
        /// file is created or truncated before the request, so a failed request can leave it empty
        /// or partial.
        /// </summary>
        public bool DownloadNew(string apiURL, string destinationFilePath)
        {
            try
            {
                FileStream fileStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write);

                var http = new HttpClient();
                var stream = http.GetStreamAsync(apiURL).Result;

                int bytesRead;

                do
                {
                    var data = new byte[4096];
                    bytesRead = stream.Read(data, 0, data.Length);
                    if (bytesRead > 0)
                    {
                        fileStream.Write(data, 0, bytesRead);
                    }

                } while (bytesRead > 0);
                
                fileStream.Close();
            }
            catch (Exception ex)
            {
                // Any exception, from the network or the file system, is reported as false.
                return false;
            }

            return true;
        }
    }
}
