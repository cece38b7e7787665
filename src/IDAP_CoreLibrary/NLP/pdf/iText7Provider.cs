/*
 * Wraps an iText PdfDocument, opened from a path or from a BinaryReader's base stream. It exposes
 * the page count and the text of one page at a time. Pages are numbered from 1.
 */
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace RALBETIX.iDAP.Core.Library.PDF
{
    public class iText7Provider : IPDFProvider
    {
        private readonly PdfDocument pdf;

        public iText7Provider(string strPath)
        {
            this.pdf = new PdfDocument(new PdfReader(strPath));
        }

        public iText7Provider(System.IO.BinaryReader reader)
        {
            // The document reads from the reader's underlying stream, so that stream must stay
            // open for as long as this provider is used.
            this.pdf = new PdfDocument(new PdfReader(reader.BaseStream));
        }
        public string GetContents(int page)
        {
            
            // Only the upper bound is checked here; a page above the page count returns an empty
            // string.
            if (page <= this.pdf.GetNumberOfPages())
            {
                // LocationTextExtractionStrategy orders the extracted text by its position on the
                // page.
                LocationTextExtractionStrategy strategy = new LocationTextExtractionStrategy();
                var parser = new PdfCanvasProcessor(strategy);
                parser.ProcessPageContent(this.pdf.GetPage(page));
                return strategy.GetResultantText();
            }
            else
                return string.Empty;

        }

        public int GetPageCount()
        {
            return this.pdf.GetNumberOfPages();
        }
    }
}
