using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace RALBETIX.iDAPv2.Core.Library
{
    public class HttpClientService
    {
        /// <summary>
        /// One client per instance, so headers set through SetAuthorization and SetContentType
        /// apply to every later request of this instance.
        /// </summary>
        private readonly HttpClient _httpClient;
        private Dictionary<string, string> _formData { get; set; }

        public HttpClientService()
        {
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// With a base address, reqUri may be relative to it.
        /// </summary>
        public HttpClientService(string baseUrl)
        {
            _httpClient = new HttpClient();
            _httpClient.BaseAddress = new System.Uri(baseUrl);
        }

        /// <summary>
        /// Invokes a PUT http request using the provided request body
        /// Returns the result for the http request
        /// </summary>
        /// <param name="reqUri"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        public async Task<string> PutRequest(string reqUri, string body)
        {
            // The body is sent as UTF-8 JSON. The answer text is returned whatever the status
            // code.
            var response = await _httpClient.PutAsync(
                                        reqUri,
                                        new StringContent(body, Encoding.UTF8, "application/json"));

            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Invokes GET http request on the providee request uri
        /// Return the result contents for the get request
        /// </summary>
        /// <param name="reqUri"></param>
        /// <returns></returns>
        public async Task<string> GetRequest(string reqUri)
        {
            // Error statuses do not throw; the response text is returned as is.
            HttpResponseMessage response = await _httpClient.GetAsync(reqUri);
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// SetFormData must be called first; the fields are sent URL-encoded.
        /// </summary>
        public async Task<string> PostWithFormData(string reqUri)
        {
            var contentEncoded = new FormUrlEncodedContent(_formData);
            HttpResponseMessage response = await _httpClient.PostAsync(reqUri, contentEncoded);
            return await response.Content.ReadAsStringAsync();
        }

        public void SetFormData(Dictionary<string, string> formData)
        {
            _formData = formData;
        }

        public void SetAuthorization(string accessToken)
        {
            //Set the authorization for subsequent http requests
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        public void SetContentType()
        {
            // Each call adds another application/json entry to Accept.
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
    }
}
