namespace RALBETIX.iDAPv2.Core.Library.NLP
{
    /// <summary>
    /// Extracts the NLP relations of the files of a data lake folder
    /// </summary>
    public interface INLPProcessor
    {
        bool Process();
    }
}
