/*
 * Holds one entity from an NLP service result: its text, its type, and its start and end values.
 */
namespace RALBETIX.iDAPv2.Core.Library.NLP
{
    public class NLPResult
    {
        public int End { get; set; }
        public int Start { get; set; }
        public string Text { get; set; }
        public string Type { get; set; }
    }
}
