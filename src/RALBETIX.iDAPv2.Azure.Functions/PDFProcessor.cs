/*
 * Runs PDF NLP processing over one container and folder, in a single HTTP call. The container,
 * folder and spaCy endpoint come from the request's DefaultSettings and are mapped onto
 * InputParameters. PDFNLPProcessor is then run synchronously with the request's account name and
 * service URI. The result is 200 with the request body echoed, or 500 with the exception message
 * and the body.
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
using RALBETIX.iDAP.Core.Library.PDF;
using RALBETIX.iDAPv2.Core.Library.Models;

namespace RALBETIX.iDAPv2.Azure.Functions
{
    public static class PDFProcessor
    {
        [FunctionName("PDFProcessor")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req,
            ILogger log)
        {
            log.LogInformation("C# HTTP trigger function processed a request.");

            // The key is read from app settings, with a fixed fallback, and not from the request
            // body, unlike the account name and URI.
            string accountKey = Environment.GetEnvironmentVariable("StorageAccountKey") ?? "<storage-account-key>";

            string responseMessage = string.Empty;

            string requestBody = await new StreamReader(req.Body).ReadToEndAsync();

            try
            {
                // Parsing is inside the try, so an empty or invalid body ends in the 500 result
                // below.
                PipelineSettings settings = JsonConvert.DeserializeObject<PipelineSettings>(requestBody);
                InputParameters input = new InputParameters() { appName = settings.DefaultSettings.Container, category = settings.DefaultSettings.Folder, spacyEndpointURL = settings.DefaultSettings.SpacyEndPointURL };
                PDFNLPProcessor pdfNLPProcessor = new PDFNLPProcessor(settings.DefaultSettings.StorageAccount, accountKey, settings.DefaultSettings.StorageServiceURI, input);
                // The folder is set before Process runs; it is not created here.
                pdfNLPProcessor.WorkingFolder = @"C:\Home\Output";


                // This blocks the request until all processing has finished.
                pdfNLPProcessor.Process();
                responseMessage = "Successfully executed! " + requestBody;
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Error executing!");
                return new ObjectResult($"Error executing! {ex.Message} {requestBody}") { StatusCode = StatusCodes.Status500InternalServerError };
            }

            return new OkObjectResult(responseMessage);
        }
    }
}
