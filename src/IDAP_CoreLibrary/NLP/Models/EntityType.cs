/*
 * The kinds of entity that either end of a relation can have.
 */
namespace RALBETIX.iDAPv2.Core.Library.NLP.Models
{
    public enum EntityType
    {
        Email,
        Person,
        File,
        Organization
    }
}
