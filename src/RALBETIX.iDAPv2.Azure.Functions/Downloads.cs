/*
 * Copies a batch of files from web links into the data lake, in a single HTTP call. The JSON body
 * is read as PipelineSettings, and its Downloads items are handled one after another. For each
 * item, a blank container or folder is filled in from DefaultSettings and the item is checked. A
 * file name is then taken from the link, the file is downloaded into a local folder, uploaded, and
 * the local copy is deleted. A failed item only records a message and the loop carries on. Any
 * exception stops the batch and returns 500.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.WebJobs;
using Microsoft.Azure.WebJobs.Extensions.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RALBETIX.iDAP.Azure.Services.ADLS;
using RALBETIX.iDAPv2.Core.Library;
using RALBETIX.iDAPv2.Core.Library.Models;
using RALBETIX.iDAPv2.Azure.Services.ADLS;
using System.Web;

namespace RALBETIX.iDAPv2.Azure.Functions
{
    public static class Downloads
    {
        [FunctionName("Downloads")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req,
            ILogger log)
        {
            log.LogInformation("C# HTTP trigger function processed a request.");

            string requestBody = string.Empty;

            string accountKey = string.Empty;
            string accountName = string.Empty;
            string storageUrl = string.Empty;
            string extractedFileName = string.Empty;
            string errorMessage = string.Empty;

            // Every item is written straight into this one fixed folder. So two links that end in
            // the same file name use the same local path.
            string workingFolder = Path.Combine(@"C:\Home\Output");

            if (!Directory.Exists(workingFolder))
            {
                Directory.CreateDirectory(workingFolder);
            }

            requestBody = await new StreamReader(req.Body).ReadToEndAsync();
            // Parsing happens outside the try, so malformed JSON is not turned into the 500 result
            // below. An empty body gives a null settings object, which fails at settings.Downloads
            // inside the try and so does return 500.
            PipelineSettings settings = JsonConvert.DeserializeObject<PipelineSettings>(requestBody);


            try
            {
                // A failed item does not stop the loop. errorMessage is overwritten each time, so
                // only the last failure is reported, and a later successful item does not clear
                // it.
                foreach (var item in settings.Downloads)
                {
                    if (string.IsNullOrEmpty(item.Container))
                    {
                        // The item is changed in place, so an item's own value always wins over
                        // the default.
                        item.Container = settings.DefaultSettings.Container;
                    }

                    if (string.IsNullOrEmpty(item.Folder))
                    {
                        item.Folder = settings.DefaultSettings.Folder;
                    }

                    // This check runs after the defaults are applied, so an item is rejected only
                    // when both the item and DefaultSettings leave the value blank.
                    if (string.IsNullOrEmpty(item.Link) || string.IsNullOrEmpty(item.Container) || string.IsNullOrEmpty(item.Folder))
                    {
                        errorMessage = "apiURL, appName and category are required parameters";
                    }
                    else
                    {
                        // The credentials always come from DefaultSettings, so every item goes to
                        // the same storage account.
                        storageUrl = settings.DefaultSettings.StorageServiceURI;
                        accountName = settings.DefaultSettings.StorageAccount;
                        accountKey = settings.DefaultSettings.StorageAccountKey;

                        // A relative or malformed link makes Uri throw here. That is caught below
                        // and ends the whole batch.
                        Uri uri = new Uri(item.Link);
                        if (!string.IsNullOrEmpty(uri.Query))
                        {
                            extractedFileName = uri.PathAndQuery.Replace(uri.Query, string.Empty);
                        }
                        else
                        {
                            extractedFileName = Path.GetFileName(uri.PathAndQuery);
                        }

                        // Decoding comes before the last GetFileName, so /files/report%20v2.pdf
                        // becomes report v2.pdf. An encoded %2F would become a separator and
                        // shorten the name.
                        extractedFileName = Path.GetFileName(HttpUtility.UrlDecode(extractedFileName));

                        IDataLakeProvider dataLakeProvider = new iDAPDataLakeProvider(new DataLakeCredentials(accountName, accountKey, storageUrl));

                        DownloadService downloadService = new DownloadService();
                        // The upload and the local delete happen only when Download returns true.
                        // If Upload throws, the local file is left behind and the loop stops.
                        if (downloadService.Download(item.Link, Path.Combine(workingFolder, extractedFileName)))
                        {
                            dataLakeProvider.Upload(item.Container, item.Folder, Path.Combine(workingFolder, extractedFileName));
                            File.Delete(Path.Combine(workingFolder, extractedFileName));
                        }
                        else
                        {
                            errorMessage = "Unable to download " + item.Link;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Items uploaded before the exception stay uploaded; only the rest are skipped.
                log.LogError(ex, ex.Message);
                return new ObjectResult(ex.Message) { StatusCode = StatusCodes.Status500InternalServerError };
            }

            // The result is 200 even if some items failed. The body is an empty string only when
            // no item recorded an error.
            return new OkObjectResult(errorMessage);
        }
    }
}
