/*
 * Returns the organization names that the spaCy-backed SpacyProcessor finds in the raw request
 * body. The endpoint comes from the SpacyEndPointURL setting, with a fixed fallback. Each name is
 * followed by "  /  ".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Azure.WebJobs;
using Microsoft.Azure.WebJobs.Extensions.Http;
using Microsoft.Extensions.Logging;
using RALBETIX.iDAPv2.Core.Library.NLP;

namespace RALBETIX.iDAPv2.Azure.Functions
{
    public static class SpacyOrganizations
    {
        [FunctionName("SpacyOrganizations")]
        public static async Task<IActionResult> Run(
            [HttpTrigger(AuthorizationLevel.Function, "get", "post", Route = null)] HttpRequest req,
            ILogger log)
        {
            log.LogInformation("C# HTTP trigger function processed a request.");

            string requestBody = await new StreamReader(req.Body).ReadToEndAsync();

            INaturalLangProcessor naturalLangProcessor = new SpacyProcessor(Environment.GetEnvironmentVariable("SpacyEndPointURL") ?? "http://spacy-service.example/ent");
            // Being a HashSet, each name appears once, in no set order.
            HashSet<string> organizations = naturalLangProcessor.GetOrgs(requestBody);

            StringBuilder stringBuilder = new StringBuilder();
            foreach (var item in organizations)
            {
                // Example: {Acme, Globex} gives "Acme  /  Globex  /  ", with a trailing separator.
                // An empty set gives an empty string.
                stringBuilder.Append($"{item}  /  ");
            }

            return new OkObjectResult(stringBuilder.ToString());
        }
    }
}
