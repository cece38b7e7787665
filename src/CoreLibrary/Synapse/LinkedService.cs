/*
 * Creates or replaces an AzureBlobFS linked service by sending a PUT through a shared
 * HttpClientService. The request path is relative, so that service's base address and
 * authorization must already be set.
 */
using System.Threading.Tasks;

namespace RALBETIX.iDAPv2.Core.Library.Synapse
{
    public class LinkedService
    {
        private string _requestURI { get; set; }
        private string _linkedServiceName { get; set; }
        private HttpClientService _httpClientService { get; set; }

        /// <summary>
        /// Doubled braces escape string.Format. Placeholder {0} receives the storage endpoint and
        /// {1} the access key, and both are inserted without any JSON escaping.
        /// </summary>
        private readonly string _body = @"
{{
  'properties': {{
    'annotations': [],
    'type': 'AzureBlobFS',
    'typeProperties': {{
      'url': '{0}',
      'accessKey': '{1}'
    }},
    'connectVia': {{
      'referenceName': 'AutoResolveIntegrationRuntime',
      'type': 'IntegrationRuntimeReference'
    }}
  }}
}}";
        public LinkedService(HttpClientService httpService, string linkServiceName)
        {
            _httpClientService = httpService;
            _linkedServiceName = linkServiceName;
            _requestURI = $"/linkedservices/{linkServiceName}?api-version={AzureConstants.Version}";
        }

        public Task<string> StorageAccount(string storageEndPoint, string accessKey)
        {
            string body = string.Format(_body, storageEndPoint, accessKey);
            return _httpClientService.PutRequest(_requestURI, body);
        }

    }
}
