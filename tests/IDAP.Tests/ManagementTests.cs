/*
 * Checks the management-key lookups, the Synapse linked-service call and HttpClientService. Each
 * test points the code at a LocalServer that gives a canned answer, then asserts both the returned
 * value and the method, path, headers and body the server recorded. The management tests redirect
 * the services through the process-wide AzureManagementURL environment variable, so each of them
 * overwrites the value the previous one set. The Synapse and plain HTTP tests instead pass the
 * server URL to HttpClientService directly.
 */
using RALBETIX.iDAPv2.Core.Library;
using RALBETIX.iDAPv2.Core.Library.Models.Security;
using RALBETIX.iDAPv2.Core.Library.Synapse;
using Xunit;

namespace IDAP.Tests
{
    // The management API and Synapse calls, each against a local server standing for the service
    public class ManagementTests
    {
        /// <summary>
        /// The expected paths and Authorization headers below are built from these three values:
        /// sub1, rg1 and "Bearer tok1".
        /// </summary>
        private static readonly AzureSetupParameters Setup = new AzureSetupParameters() { subscriptionID = "sub1", resourceGroup = "rg1", token = "tok1" };

        /// <summary>
        /// The tests rely on the services reading AzureManagementURL when they make their call; the
        /// caller disposes the returned server.
        /// </summary>
        private static LocalServer ManagementAPI(int status, string answer)
        {
            var server = new LocalServer(status, answer);
            Environment.SetEnvironmentVariable("AzureManagementURL", server.Url);
            return server;
        }

        [Fact]
        public void StorageGetKeyReturnsTheFirstKeyOfListKeys()
        {
            // Two keys are returned so the assertion can tell that the first one is chosen and not
            // the second.
            using var api = ManagementAPI(200, "{\"keys\":[{\"keyName\":\"key1\",\"value\":\"first\",\"permissions\":\"FULL\"},{\"keyName\":\"key2\",\"value\":\"second\",\"permissions\":\"FULL\"}]}");

            Assert.Equal("first", new AzureStorageService().GetKey("lake1", Setup));
            Assert.Equal("POST", api.Method);
            Assert.Equal("/subscriptions/sub1/resourceGroups/rg1/providers/Microsoft.Storage/storageAccounts/lake1/listKeys?api-version=2021-09-01", api.PathAndQuery);
            Assert.Equal("Bearer tok1", api.Headers["Authorization"]);
        }

        [Fact]
        public void StorageGetKeyIsEmptyWhenTheAPIRefuses()
        {
            // A 403 with an error body must give an empty string instead of an exception.
            using var api = ManagementAPI(403, "{\"error\":{\"code\":\"AuthorizationFailed\"}}");

            Assert.Equal(string.Empty, new AzureStorageService().GetKey("lake1", Setup));
        }

        [Fact]
        public void FunctionGetKeyReturnsTheMasterKey()
        {
            // The answer also carries a default function key, so the assertion shows that the
            // master key is the one picked.
            using var api = ManagementAPI(200, "{\"masterKey\":\"master1\",\"functionKeys\":{\"default\":\"f1\"}}");

            Assert.Equal("master1", new AzureFunctionService().GetKey("app1", Setup));
            Assert.Equal("POST", api.Method);
            Assert.Equal("/subscriptions/sub1/resourceGroups/rg1/providers/Microsoft.Web/sites/app1/host/default/listkeys?api-version=2021-02-01", api.PathAndQuery);
            Assert.Equal("Bearer tok1", api.Headers["Authorization"]);
        }

        [Fact]
        public async Task LinkedServicePutsTheStorageDefinition()
        {
            using var synapse = new LocalServer(200, "{\"name\":\"lake\",\"properties\":{\"type\":\"AzureBlobFS\"}}");

            string answer = await new LinkedService(new HttpClientService(synapse.Url), "lake").StorageAccount("https://lake1.dfs.core.windows.net", "key1");

            Assert.Equal("{\"name\":\"lake\",\"properties\":{\"type\":\"AzureBlobFS\"}}", answer);
            Assert.Equal("PUT", synapse.Method);
            Assert.Equal("/linkedservices/lake?api-version=2020-12-01", synapse.PathAndQuery);
            // The request body is parsed as JSON rather than compared as text, so key order and
            // formatting do not affect the check.
            var typeProperties = Newtonsoft.Json.Linq.JObject.Parse(synapse.Body)["properties"]["typeProperties"];
            Assert.Equal("https://lake1.dfs.core.windows.net", (string)typeProperties["url"]);
            Assert.Equal("key1", (string)typeProperties["accessKey"]);
        }

        [Fact]
        public async Task HttpClientServiceGetsAndPostsFormDataWithItsHeaders()
        {
            using var server = new LocalServer(path => (200, System.Text.Encoding.UTF8.GetBytes("answer to " + path)));
            var http = new HttpClientService(server.Url);
            http.SetAuthorization("tok1");
            http.SetContentType();
            http.SetFormData(new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["scope"] = "a b" });

            Assert.Equal("answer to /items?id=1", await http.GetRequest("/items?id=1"));
            Assert.Equal("answer to /token", await http.PostWithFormData("/token"));
            // Both a GET and a POST were sent; the recorded fields now describe only the POST,
            // which was the last request.
            Assert.Equal("POST", server.Method);
            // Form values are URL-encoded, so the space in "a b" arrives as '+'.
            Assert.Equal("grant_type=client_credentials&scope=a+b", server.Body);
            Assert.Equal("Bearer tok1", server.Headers["Authorization"]);
            Assert.Equal("application/json", server.Headers["Accept"]);
            // The Content-Type is checked by prefix because a charset parameter may follow the
            // media type.
            Assert.StartsWith("application/x-www-form-urlencoded", server.Headers["Content-Type"]);
        }
    }
}
