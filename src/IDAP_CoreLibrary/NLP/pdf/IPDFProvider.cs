namespace RALBETIX.iDAP.Core.Library.PDF
{
    /// <summary>
    /// Reads the text of a pdf document page by page (pages numbered from 1)
    /// </summary>
    public interface IPDFProvider
    {
        int GetPageCount();
        string GetContents(int page);
    }
}
