// Stand-in for Spire.Doc (not served here): only the members that WordProvider calls, over DocumentFormat.OpenXml.
using System;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Spire.Doc
{
    public class Document
    {
        private string text = string.Empty;

        /// <summary>
        /// Loads a .docx file: its text is that of each body element, a line each
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            using (var doc = WordprocessingDocument.Open(fileName, false))
            {
                text = string.Join(Environment.NewLine, doc.MainDocumentPart.Document.Body.ChildElements.Select(element => element.InnerText));
            }
        }

        public string GetText() => text;
    }
}
