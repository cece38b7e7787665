/*
 * Carries the text and model name sent in an NLP service request.
 */
namespace RALBETIX.iDAPv2.Core.Library.NLP
{
    public class NLPRequest
    {
        public string text { get; set; }
        public string model { get; set; }
    }
}
