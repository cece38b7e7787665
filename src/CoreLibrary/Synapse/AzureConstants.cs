/*
 * Holds the API version appended to linked service request URIs.
 */
namespace RALBETIX.iDAPv2.Core.Library.Synapse
{
    internal static class AzureConstants
    {
        public static string Version = "2020-12-01";
    }
}
