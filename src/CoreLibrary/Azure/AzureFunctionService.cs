/*
 * Fetches a function app's host master key from the Azure Resource Manager listkeys endpoint and
 * blocks the caller until the reply arrives. The base URL comes from the AzureManagementURL
 * environment variable, or the public management endpoint when that variable is unset. The setup
 * object supplies the subscription, the resource group and the bearer token. A non-success status
 * returns an empty string rather than throwing.
 */
using Newtonsoft.Json;
using RALBETIX.iDAPv2.Core.Library.Models.Security;
using System;
using System.Net.Http.Headers;
using System.Net.Http;

namespace RALBETIX.iDAPv2.Core.Library
{
    public class AzureFunctionService 
    {
        /// <summary>
        /// Method to get the function key using azure management api service
        /// </summary>
        /// <returns></returns>
        public string GetKey(string functionAppName, AzureSetupParameters setup)
        {
            string masterKey = string.Empty;
            // The {0}, {1} and {2} placeholders are filled later by string.Format, in order, with
            // the subscription ID, the resource group and the app name.
            var reqURI = (Environment.GetEnvironmentVariable("AzureManagementURL") ?? "https://management.azure.com") + "/subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.Web/sites/{2}/host/default/listkeys?api-version=2021-02-01";
            using (var httpClient = new HttpClient())
            {
                var uri = new Uri(string.Format(reqURI, setup.subscriptionID, setup.resourceGroup, functionAppName));
                //Add authorization in the request header
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", setup.token);

                var taskRequest = httpClient.PostAsync(uri, new StringContent(string.Empty));
                // Wait blocks the calling thread, and a transport failure is thrown from here as
                // an AggregateException instead of producing an empty result.
                taskRequest.Wait();

                var response = taskRequest.Result;
                if (response.IsSuccessStatusCode)
                {
                    var taskContent = response.Content.ReadAsStringAsync();
                    taskContent.Wait();
                    dynamic result = JsonConvert.DeserializeObject(taskContent.Result);

                    // The result is read through dynamic, so the masterKey field name is not
                    // checked at compile time.
                    masterKey = result.masterKey;
                }
            }

            return masterKey;
        }
    }
}
