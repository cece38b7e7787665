using DocumentFormat.OpenXml.Packaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System;

namespace RALBETIX.iDAPv2.Core.Library.Office
{
    /// <summary>
    /// Turns a .docx into one text entry per top-level body element, blanking long digit runs and
    /// letter-00-letter codes on the way.
    /// </summary>
    public class WordDocumentService
    {
        public WordDocumentService()
        {

        }

        /// <summary>
        /// Reads the word document and extracts the content as string array separated by body element
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public IList<StringBuilder> Read(string path)
        {
            IList<StringBuilder> builder = new List<StringBuilder>();

            using (var doc = WordprocessingDocument.Open(path, false))
            {
                // Each direct child of the body becomes one entry, so a whole table becomes a
                // single entry with its cell texts run together.
                foreach (var node in doc.MainDocumentPart.Document.Body)
                {
                    string text = node.InnerText;
                    StringBuilder b = new StringBuilder(text);

                    // Runs of 12 to 14 digits become one space, e.g. "ID 123456789012 end" becomes
                    // "ID   end". Matches come from the unmodified text and Replace hits every
                    // copy.
                    Regex r = new Regex("[0-9]{12,14}");
                    foreach (Match match in r.Matches(text))
                    {
                        b.Replace(match.Value, " ");
                    }

                    // Uppercase, "00", uppercase: only the zeros become a space, so "A00B" becomes
                    // "A B".
                    Regex r1 = new Regex("[A-Z]00[A-Z]");
                    foreach (Match match in r1.Matches(text))
                    {
                        b.Replace(match.Value, match.Value.Replace("00", " "));
                    }

                    builder.Add(b);
                }
            }

            return builder;
        }

        /// <summary>
        /// Reads the word document and extracts the content as string array separated by body element
        /// </summary>
        /// <param name="fileStream"></param>
        /// <returns></returns>
        public IList<StringBuilder> Read(Stream fileStream)
        {
            // Same per-element processing as the path overload, reading from an already open
            // stream.
            IList<StringBuilder> builder = new List<StringBuilder>();

            using (var doc = WordprocessingDocument.Open(fileStream, false))
            {
                foreach (var node in doc.MainDocumentPart.Document.Body)
                {
                    string text = node.InnerText;
                    StringBuilder b = new StringBuilder(text);

                    Regex r = new Regex("[0-9]{12,14}");
                    foreach (Match match in r.Matches(text))
                    {
                        b.Replace(match.Value, " ");
                    }

                    Regex r1 = new Regex("[A-Z]00[A-Z]");
                    foreach (Match match in r1.Matches(text))
                    {
                        b.Replace(match.Value, match.Value.Replace("00", " "));
                    }

                    builder.Add(b);
                }
            }

            return builder;
        }

        /// <summary>
        /// Reading a single page is not supported; always returns null
        /// </summary>
        /// <param name="path"></param>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        public IList<StringBuilder> Read(string path, int pageNumber)
        {
            return null;
        }
    }
}
