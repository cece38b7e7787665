namespace RALBETIX.iDAPv2.Core.Library.Models.Security
{
    /// <summary>
    /// The subscription, resource group and bearer token of the Azure management API calls
    /// </summary>
    public class AzureSetupParameters
    {
        public string subscriptionID { get; set; }
        public string resourceGroup { get; set; }
        /// <summary>
        /// Sent as the Bearer token in the Authorization header of each management call.
        /// </summary>
        public string token { get; set; }
    }
}
