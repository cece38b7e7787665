/*
 * Extracts email content from files already stored in the data lake, orchestrated with Durable
 * Functions. HttpStart starts the orchestration with the request's PipelineSettings. The
 * orchestrator fills blank container and folder values from DefaultSettings and selects the items
 * whose DownloadType contains "email". It sends each one, as JSON, to the EmailProcessor_File
 * activity in turn. The activity downloads the named file into its own temporary folder, runs
 * EnronDataService over it to write Parquet output back to the same container and folder, then
 * removes the folder. It returns a status line, which is gathered into the orchestrator's list.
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
using RALBETIX.iDAPv2.Core.Library.Data;
using RALBETIX.iDAP.Core.Library;
using RALBETIX.iDAPv2.Core.Library.Email;

namespace RALBETIX.iDAPv2.Azure.Functions
{
    public static class EmailProcessor
    {
        [FunctionName("EmailProcessor")]
        public static async Task<List<string>> RunOrchestrator(
    [OrchestrationTrigger] IDurableOrchestrationContext context)
        {
            var outputs = new List<string>();
            var pipelineInput = context.GetInput<PipelineSettings>();

            // Defaults are applied here, before each item is serialized, so the activity receives
            // the resolved container and folder.
            foreach (var item in pipelineInput.Downloads)
            {
                if (string.IsNullOrEmpty(item.Container))
                {
                    item.Container = pipelineInput.DefaultSettings.Container;
                }

                if (string.IsNullOrEmpty(item.Folder))
                {
                    item.Folder = pipelineInput.DefaultSettings.Folder;
                }

                // The match is case-insensitive and on a substring: "Email" and "EmailArchive"
                // match, "pdf" does not. A null DownloadType throws and fails the orchestration.
                if (item.DownloadType.ToLower().Contains("email"))
                {
                    // Each call is awaited before the next starts, so items run in sequence and
                    // outputs follows item order.
                    outputs.Add(await context.CallActivityAsync<string>("EmailProcessor_File", JsonConvert.SerializeObject(item)));
                }
            }
            return outputs;
        }

        [FunctionName("EmailProcessor_File")]
        public static string SayHello([ActivityTrigger] string name, ILogger log)
        {
            // The storage credentials come from app settings, not from the request. Each one falls
            // back to a fixed value when its variable is unset.
            string accountName = Environment.GetEnvironmentVariable("StorageAccount") ?? "datalakeaccount";
            string accountKey = Environment.GetEnvironmentVariable("StorageAccountKey") ?? "<storage-account-key>";
            string storageurl = Environment.GetEnvironmentVariable("StorageServiceURI") ?? "https://datalakeaccount.example/";

            string errorMessage = string.Empty;
            string tempfilename = string.Empty;
            string status = string.Empty;
            string workingFolder = Path.Combine(@"C:\Home\Output");

            // A new GUID subfolder per invocation keeps concurrent activities from sharing file
            // paths.
            workingFolder = Path.Combine(workingFolder, Guid.NewGuid().ToString());
            Directory.CreateDirectory(workingFolder);

            DownloadLinkParameters item = JsonConvert.DeserializeObject<DownloadLinkParameters>(name);
            try
            {
                iDAPDataLakeProvider dataLakeProvider = new iDAPDataLakeProvider(new DataLakeCredentials(accountName, accountKey, storageurl));

                UrlIdentifier urlIdentifier = new UrlIdentifier();
                // The same name is used to find the source blob in the item's container and
                // folder, so the file must already be stored there.
                tempfilename = urlIdentifier.GetFileName(item.Link);
                dataLakeProvider.Download(item.Container, item.Folder, tempfilename, Path.Combine(workingFolder, tempfilename));

                // call email

                EnronDataService enronDataService = new EnronDataService();
                // The file's output goes through ParquetDataWriter, and DataLakeTransfer sends it
                // to the item's own container and folder.
                enronDataService.Process(Path.Combine(workingFolder, tempfilename), workingFolder, 10, new ParquetDataWriter(), new DataLakeTransfer(accountName, accountKey, storageurl, item.Container, item.Folder));

                // Cleanup runs only on success. After an exception, the GUID folder and its
                // contents remain on disk.
                File.Delete(Path.Combine(workingFolder, tempfilename));
                Directory.Delete(workingFolder, true);
                status = $"Successfully Processed {tempfilename} and uploaded contents to Container:{item.Container} Folder:{item.Folder}!";
            }
            catch (Exception ex)
            {
                // Failures come back as a status string with the details, so the orchestrator
                // treats them as completed calls and moves to the next item.
                status = $" {item.Container} {item.Folder} {tempfilename} {ex.StackTrace} {Path.GetTempPath()} {ex.Message} {errorMessage}";
            }

            return status;
        }

        [FunctionName("EmailProcessor_HttpStart")]
        public static async Task<HttpResponseMessage> HttpStart(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post")] HttpRequestMessage req,
            [DurableClient] IDurableOrchestrationClient starter,
            ILogger log)
        {
            // Function input comes from the request content.
            PipelineSettings settings = await req.Content.ReadAsAsync<PipelineSettings>();
            // The orchestrator reads back these settings and filters its items; the HTTP response
            // returns before any file is processed.
            string instanceId = await starter.StartNewAsync("EmailProcessor", settings);

            log.LogInformation($"Started orchestration with ID = '{instanceId}'.");

            return starter.CreateCheckStatusResponse(req, instanceId);
        }
    }
}
