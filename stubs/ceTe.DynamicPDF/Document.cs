// Stand-in for the ceTe.DynamicPDF package (not served here): a laid-out report, drawn to PDF bytes by PDFsharp.
using System.Collections.Generic;

namespace ceTe.DynamicPDF
{
    public class Document
    {
        internal string Title { get; }

        internal List<KeyValuePair<string, string>> HeaderFields { get; } = new List<KeyValuePair<string, string>>();

        internal List<DocumentTable> Tables { get; } = new List<DocumentTable>();

        internal Document(string title)
        {
            Title = title;
        }

        /// <summary>Draws the document and returns the bytes of the PDF file.</summary>
        public byte[] Draw()
        {
            return PdfWriter.Write(this);
        }
    }

    internal class DocumentTable
    {
        public IReadOnlyList<string> Columns { get; }

        public List<string[]> Rows { get; } = new List<string[]>();

        public DocumentTable(IReadOnlyList<string> columns)
        {
            Columns = columns;
        }
    }
}
