// Stand-in for iText 7 (the itext7 package is not served here): only the members that iText7Provider calls,
// with the text extraction handed on to PdfPig.
using System.IO;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace iText.Kernel.Pdf
{
    public class PdfReader
    {
        internal readonly Stream Stream;

        public PdfReader(string filename) : this(File.OpenRead(filename)) { }

        public PdfReader(Stream inputStream)
        {
            Stream = inputStream;
        }
    }

    public class PdfDocument
    {
        private readonly UglyToad.PdfPig.PdfDocument document;

        public PdfDocument(PdfReader reader)
        {
            document = UglyToad.PdfPig.PdfDocument.Open(reader.Stream);
        }

        public int GetNumberOfPages() => document.NumberOfPages;

        public PdfPage GetPage(int pageNum) => new PdfPage(document.GetPage(pageNum));
    }

    public class PdfPage
    {
        internal readonly Page Page;

        internal PdfPage(Page page)
        {
            Page = page;
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    public class LocationTextExtractionStrategy
    {
        internal string Text = string.Empty;

        public string GetResultantText() => Text;
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser
{
    public class PdfCanvasProcessor
    {
        private readonly LocationTextExtractionStrategy strategy;

        public PdfCanvasProcessor(LocationTextExtractionStrategy strategy)
        {
            this.strategy = strategy;
        }

        /// <summary>
        /// Hands the page's text, in reading order, to the strategy
        /// </summary>
        public void ProcessPageContent(PdfPage page)
        {
            strategy.Text += ContentOrderTextExtractor.GetText(page.Page);
        }
    }
}
