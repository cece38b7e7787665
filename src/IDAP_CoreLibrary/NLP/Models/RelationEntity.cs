namespace RALBETIX.iDAPv2.Core.Library.NLP.Models
{
    /// <summary>
    /// A relation between two entities and where it was found; a line of a relations file
    /// </summary>
    public class RelationEntity
    {
        /// <summary>
        /// The declaration order gives the column order of the relations CSV.
        /// </summary>
        public string EntityA { get; set; }
        public string EntityAType { get; set; }
        public string EntityB { get; set; }
        public string EntityBType { get; set; }
        public string Source { get; set; }
    }
}
