using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace RALBETIX.iDAPv2.Core.Library.NLP
{
    /// <summary>
    /// Named entity recognition through the spaCy NER web service: the text is posted as an NLPRequest and
    /// the service answers with the list of entities it found
    /// </summary>
    public class SpacyProcessor : INaturalLangProcessor
    {
        private readonly string endpointURL;

        public SpacyProcessor(string endpointURL)
        {
            this.endpointURL = endpointURL;
        }

        public HashSet<string> GetPersons(string text)
        {
            // PERSON and ORG are spaCy entity labels; the match on Type is exact and
            // case-sensitive.
            return GetEntities(text, "PERSON");
        }

        public HashSet<string> GetOrgs(string text)
        {
            return GetEntities(text, "ORG");
        }

        private HashSet<string> GetEntities(string text, string type)
        {
            using (var httpClient = new HttpClient())
            {
                // en_core_web_sm names the spaCy model the service is asked to use.
                string body = JsonConvert.SerializeObject(new NLPRequest() { text = text, model = "en_core_web_sm" });
                var response = httpClient.PostAsync(endpointURL, new StringContent(body, Encoding.UTF8, "application/json")).Result;
                // A non-success status throws HttpRequestException, which stops the caller's loop
                // over messages.
                response.EnsureSuccessStatusCode();

                var results = JsonConvert.DeserializeObject<List<NLPResult>>(response.Content.ReadAsStringAsync().Result);
                return new HashSet<string>(results.Where(result => result.Type == type).Select(result => result.Text));
            }
        }
    }
}
