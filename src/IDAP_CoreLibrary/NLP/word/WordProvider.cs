using Spire.Doc;


namespace RALBETIX.iDAPv2.Core.Library.Office
{
    /// <summary>
    /// Sample usage of the Spire.Doc library
    /// </summary>
    public class WordProvider
    {
        public WordProvider()
        {

        }
        /// <summary>
        /// GetText returns the whole document as one string, unlike WordDocumentService, which
        /// splits by body element.
        /// </summary>
        public void Test()
        {
            Document doc = new Document();
            doc.LoadFromFile(@"D:\enron\disput.docx");
            string Text = doc.GetText();
        }
    }
}
