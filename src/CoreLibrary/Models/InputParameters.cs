namespace RALBETIX.iDAPv2.Core.Library.Models
{
    /// <summary>
    /// The input of the NLP processors: the container (appName) and folder (category) to process, and the spaCy service
    /// </summary>
    public class InputParameters
    {
        public string appName { get; set; }
        public string category { get; set; }
        public string spacyEndpointURL { get; set; }
    }
}
