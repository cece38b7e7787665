/*
 * Runs relationship analysis on every Parquet file in one data lake folder, orchestrated with
 * Durable Functions. HttpStart starts the orchestration with the request's PipelineSettings. The
 * orchestrator lists the files in DefaultSettings' container and folder and calls the activity
 * once per ".parquet" file, passing the file name together with the settings. Each activity runs
 * EmailLinkAnalysis against that file through its own data lake provider. The storage key is
 * shared by both functions through a static field.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.WebJobs;
using Microsoft.Azure.WebJobs.Extensions.DurableTask;
using Microsoft.Azure.WebJobs.Extensions.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RALBETIX.iDAP.Azure.Services.ADLS;
using RALBETIX.iDAPv2.Core.Library.Models;
using RALBETIX.iDAPv2.Azure.Services.ADLS;
using System.Collections.Generic;
using RALBETIX.iDAPv2.Core.Library.NLP;

namespace RALBETIX.iDAPv2.Azure.Functions
{
    public static class RelationshipProcessor
    {
        /// <summary>
        /// This is read once, when the class is first used in the process, so a later change to the
        /// variable is not picked up until restart.
        /// </summary>
        private static string accountKey = Environment.GetEnvironmentVariable("StorageAccountKey") ?? "<storage-account-key>";
        [FunctionName("RelationshipProcessor")]
        public static async Task<List<string>> RunOrchestrator(
    [OrchestrationTrigger] IDurableOrchestrationContext context)
        {
            var outputs = new List<string>();

            PipelineSettings data = context.GetInput<PipelineSettings>();

            iDAPDataLakeProvider dataLakeProvider = new iDAPDataLakeProvider(
                        new DataLakeCredentials(data.DefaultSettings.StorageAccount, accountKey, data.DefaultSettings.StorageServiceURI));

            // This listing runs again every time the orchestrator replays. The list must stay the
            // same across replays for the recorded activity results to line up with the items.
            var fileItems = dataLakeProvider.GetFiles(data.DefaultSettings.Container, data.DefaultSettings.Folder);

            foreach (var item in fileItems)
            {
                // The match ignores case: "batch1.PARQUET" is included, "batch1.csv" is skipped.
                if (item.ToLower().EndsWith(".parquet"))
                {
                    // The tuple is serialized as the activity input and unpacked with the same
                    // shape in SayHello. Calls are awaited one at a time.
                    outputs.Add(await context.CallActivityAsync<string>("RelationshipProcessor_Hello", (item, data)));
                }
            }

            return outputs;
        }

        [FunctionName("RelationshipProcessor_Hello")]
        public static string SayHello([ActivityTrigger] IDurableActivityContext context, ILogger log)
        {
            // The element order (name, settings) must match the tuple sent by the orchestrator.
            var (name, data) = context.GetInput<(string, PipelineSettings)>();
            log.LogInformation("Processing: " + name + ".");

            string workingFolder = Path.Combine(@"C:\Home\Output");

            EmailLinkAnalysis emailLinkAnalysis = new EmailLinkAnalysis();
            emailLinkAnalysis.SpacyEndPointURL = data.DefaultSettings.SpacyEndPointURL;

            iDAPDataLakeProvider dataLakeProvider = new iDAPDataLakeProvider(
                new DataLakeCredentials(data.DefaultSettings.StorageAccount, accountKey, data.DefaultSettings.StorageServiceURI));

            // Only the last path segment is passed, so "mail/batch1.parquet" becomes
            // "batch1.parquet". The container and folder are passed separately.
            emailLinkAnalysis.Process(data.DefaultSettings.Container, data.DefaultSettings.Folder, workingFolder, Path.GetFileName(name), dataLakeProvider);

            // Exceptions are not caught. A failure here throws at the orchestrator's await and
            // ends the loop.
            return $"Completed Processing " + name + "!";
        }

        [FunctionName("RelationshipProcessor_HttpStart")]
        public static async Task<HttpResponseMessage> HttpStart(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post")] HttpRequestMessage req,
            [DurableClient] IDurableOrchestrationClient starter,
            ILogger log)
        {
            // Function input comes from the request content.
            PipelineSettings settings = await req.Content.ReadAsAsync<PipelineSettings>();
            string instanceId = await starter.StartNewAsync("RelationshipProcessor", settings);

            log.LogInformation($"Started orchestration with ID = '{instanceId}'.");

            return starter.CreateCheckStatusResponse(req, instanceId);
        }
    }
}
