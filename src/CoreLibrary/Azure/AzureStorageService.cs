/*
 * Retrieves a storage account access key through the Azure Resource Manager listKeys POST and
 * returns the value of the first key in the reply. The base-URL override and bearer-token setup
 * are the same as for function keys. The call blocks on each async step, and a non-success status
 * returns an empty string.
 */
using RALBETIX.iDAPv2.Core.Library.Models;
using RALBETIX.iDAPv2.Core.Library.Models.Security;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace RALBETIX.iDAPv2.Core.Library
{
    /// <summary>
    /// This class provides the azure storage services
    /// </summary>
    public class AzureStorageService
    {
        public AzureStorageService()
        {

        }

        /// <summary>
        /// Return the azure storage key
        /// </summary>
        /// <param name="storageAcctName"></param>
        /// <param name="setup"></param>
        /// <returns></returns>
        public string GetKey(string storageAcctName, AzureSetupParameters setup)
        {
            string accessKey = String.Empty;
            // This uses the storage provider path and its own api-version, so changing either
            // affects only storage key lookups.
            var reqURI = (Environment.GetEnvironmentVariable("AzureManagementURL") ?? "https://management.azure.com") + "/subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.Storage/storageAccounts/{2}/listKeys?api-version=2021-09-01";

            using (var httpClient = new HttpClient())
            {
                var uri = new Uri(string.Format(reqURI, setup.subscriptionID, setup.resourceGroup, storageAcctName));
                //Add authorization in the request header
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", setup.token);

                var taskRequest = httpClient.PostAsync(uri, new StringContent(string.Empty));
                // Blocking here means a network failure is thrown as an AggregateException rather
                // than reported through the empty-string result.
                taskRequest.Wait();

                var response = taskRequest.Result;
                if (response.IsSuccessStatusCode)
                {
                    var taskContent = response.Content.ReadAsStringAsync();
                    taskContent.Wait();
                    // The reply is deserialized with System.Text.Json into StorageKey, so the JSON
                    // property names must match that model's member names.
                    StorageKey? keyResult = JsonSerializer.Deserialize<StorageKey>(taskContent.Result);
                    // Only the first entry of keys is used; a reply with an empty keys list throws
                    // here instead of returning.
                    accessKey = keyResult.keys[0].value;
                }
            }

            return accessKey;
        }
    }
}
