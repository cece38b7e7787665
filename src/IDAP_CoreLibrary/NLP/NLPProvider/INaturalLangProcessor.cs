using System.Collections.Generic;

namespace RALBETIX.iDAPv2.Core.Library.NLP
{
    /// <summary>
    /// Finds the named entities of a text
    /// </summary>
    public interface INaturalLangProcessor
    {
        /// <summary>
        /// Each distinct entity text is returned once, compared case-sensitively.
        /// </summary>
        HashSet<string> GetPersons(string text);
        HashSet<string> GetOrgs(string text);
    }
}
