/*
 * Runs the same link-to-data-lake batch as Downloads, but as a Durable Functions orchestration.
 * HttpStart starts the orchestration with the request's PipelineSettings and returns at once with
 * status URLs. The orchestrator passes the whole settings object, as JSON, to one activity call.
 * That activity loops over all the items. It catches every exception and returns the last error
 * text (or an empty string), so the orchestration finishes with a one-element list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.WebJobs;
using Microsoft.Azure.WebJobs.Extensions.DurableTask;
using Microsoft.Azure.WebJobs.Extensions.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RALBETIX.iDAPv2.Core.Library;
using RALBETIX.iDAPv2.Core.Library.Models;
using RALBETIX.iDAP.Azure.Services.ADLS;
using RALBETIX.iDAPv2.Azure.Services.ADLS;
using System.Web;

namespace RALBETIX.iDAPv2.Azure.Functions
{
    public static class DownloadsProcessor
    {
        [FunctionName("DownloadsProcessor")]
        public static async Task<List<string>> RunOrchestrator(
    [OrchestrationTrigger] IDurableOrchestrationContext context)
        {
            // Only one entry is ever added, the activity's returned message.
            var outputs = new List<string>();

            var pipelineInput = context.GetInput<PipelineSettings>();

            // All items go to a single activity, so they run one after another inside it, not as
            // separate orchestrated steps. On replay, the awaited string comes from the
            // orchestration history.
            outputs.Add(await context.CallActivityAsync<string>("DownloadsProcessor_Hello", JsonConvert.SerializeObject(pipelineInput)));

            return outputs;
        }

        [FunctionName("DownloadsProcessor_Hello")]
        public static string SayHello([ActivityTrigger] string name, ILogger log)
        {
            string accountKey = string.Empty;
            string accountName = string.Empty;
            string storageUrl = string.Empty;
            string extractedFileName = string.Empty;
            string errorMessage = string.Empty;

            string workingFolder = Path.Combine(@"C:\Home\Output");

            if (!Directory.Exists(workingFolder))
            {
                Directory.CreateDirectory(workingFolder);
            }

            log.LogInformation("Starting!");
            // This parse is outside the try, so bad input fails the activity itself, and the
            // orchestrator's await then throws.
            PipelineSettings settings = JsonConvert.DeserializeObject<PipelineSettings>(name);

            try
            {
                // This has the same fill-defaults, validate, download, upload and delete steps as
                // Downloads.Run. Failures only overwrite errorMessage.
                foreach (var item in settings.Downloads)
                {
                    if (string.IsNullOrEmpty(item.Container))
                    {
                        item.Container = settings.DefaultSettings.Container;
                    }

                    if (string.IsNullOrEmpty(item.Folder))
                    {
                        item.Folder = settings.DefaultSettings.Folder;
                    }

                    if (string.IsNullOrEmpty(item.Link) || string.IsNullOrEmpty(item.Container) || string.IsNullOrEmpty(item.Folder))
                    {
                        errorMessage = "apiURL, appName and category are required parameters";
                    }
                    else
                    {
                        storageUrl = settings.DefaultSettings.StorageServiceURI;
                        accountName = settings.DefaultSettings.StorageAccount;
                        accountKey = settings.DefaultSettings.StorageAccountKey;

                        Uri uri = new Uri(item.Link);
                        if (!string.IsNullOrEmpty(uri.Query))
                        {
                            extractedFileName = uri.PathAndQuery.Replace(uri.Query, string.Empty);
                        }
                        else
                        {
                            extractedFileName = Path.GetFileName(uri.PathAndQuery);
                        }

                        // Example: a link path /docs/a%20b.csv?x=1 reduces to a b.csv.
                        extractedFileName = Path.GetFileName(HttpUtility.UrlDecode(extractedFileName));

                        IDataLakeProvider dataLakeProvider = new iDAPDataLakeProvider(new DataLakeCredentials(accountName, accountKey, storageUrl));

                        DownloadService downloadService = new DownloadService();
                        // DownloadNew is used here instead of Download. As there, the upload and
                        // local delete run only on true.
                        if (downloadService.DownloadNew(item.Link, Path.Combine(workingFolder, extractedFileName)))
                        {
                            dataLakeProvider.Upload(item.Container, item.Folder, Path.Combine(workingFolder, extractedFileName));
                            File.Delete(Path.Combine(workingFolder, extractedFileName));
                        }
                        else
                        {
                            errorMessage = "Unable to download " + item.Link;
                            log.LogInformation(errorMessage);
                        }
                    }
                }

                // This is logged even when items failed, because item failures do not throw.
                log.LogInformation("Successfully Completed!");
            }
            catch (Exception ex)
            {
                // The exception becomes the return value. The activity therefore completes
                // normally, and the orchestration does not fail on it.
                errorMessage = ex.Message + " Stack Trace:" + ex.StackTrace;
                log.LogInformation(errorMessage);
            }

            // An empty string means no item was rejected, failed or threw.
            return errorMessage;
        }

        [FunctionName("DownloadsProcessor_HttpStart")]
        public static async Task<HttpResponseMessage> HttpStart(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post")] HttpRequestMessage req,
            [DurableClient] IDurableOrchestrationClient starter,
            ILogger log)
        {
            // Function input comes from the request content.
            PipelineSettings settings = await req.Content.ReadAsAsync<PipelineSettings>();
            // Without an instance id, a new one is generated. The settings are serialized into the
            // orchestration input and read back by GetInput.
            string instanceId = await starter.StartNewAsync("DownloadsProcessor", settings);

            log.LogInformation($"Started orchestration with ID = '{instanceId}'.");

            // The response is 202 Accepted, carrying URLs to query or manage this instance.
            return starter.CreateCheckStatusResponse(req, instanceId);
        }
    }
}
