// Stand-in for the ceTe.DynamicPDF package (not served here): writes a laid-out Document as PDF pages with PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace ceTe.DynamicPDF
{
    internal static class PdfWriter
    {
        private const double Margin = 36;
        private const double CellPadding = 3;
        private const int LandscapeFromColumns = 6;

        static PdfWriter()
        {
            // Used when neither the host nor the platform resolves a font (always so on Linux).
            if (GlobalFontSettings.FallbackFontResolver == null)
            {
                GlobalFontSettings.FallbackFontResolver = SystemFontResolver.Instance;
            }
        }

        public static byte[] Write(Document document)
        {
            var titleFont = new XFont(SystemFontResolver.FamilyName, 16, XFontStyleEx.Bold);
            var headerFont = new XFont(SystemFontResolver.FamilyName, 9, XFontStyleEx.Regular);
            var columnFont = new XFont(SystemFontResolver.FamilyName, 8, XFontStyleEx.Bold);
            var cellFont = new XFont(SystemFontResolver.FamilyName, 8, XFontStyleEx.Regular);

            var pdf = new PdfDocument();
            pdf.Info.Title = document.Title;
            var landscape = document.Tables.Any(t => t.Columns.Count > LandscapeFromColumns);

            var writer = new PageWriter(pdf, landscape);
            writer.NewPage();
            writer.Line(document.Title, titleFont);
            foreach (var field in document.HeaderFields)
            {
                var lines = field.Value.Replace("\r\n", "\n").Split('\n').Where(l => l.Length > 0).ToList();
                for (var i = 0; i < lines.Count; i++)
                {
                    writer.Line((i == 0 ? field.Key + ": " : "    ") + lines[i], headerFont);
                }
            }

            foreach (var table in document.Tables)
            {
                writer.Gap(8);
                WriteTable(writer, table, columnFont, cellFont);
            }

            writer.Finish();

            // Page numbers go on once the page count is known.
            var footerFont = new XFont(SystemFontResolver.FamilyName, 8, XFontStyleEx.Regular);
            for (var i = 0; i < pdf.PageCount; i++)
            {
                var page = pdf.Pages[i];
                using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                {
                    gfx.DrawString($"Page {i + 1} of {pdf.PageCount}", footerFont, XBrushes.Gray,
                        new XRect(Margin, page.Height.Point - Margin, page.Width.Point - 2 * Margin, 12), XStringFormats.TopRight);
                }
            }

            using (var stream = new MemoryStream())
            {
                pdf.Save(stream, false);
                return stream.ToArray();
            }
        }

        private static void WriteTable(PageWriter writer, DocumentTable table, XFont columnFont, XFont cellFont)
        {
            if (table.Columns.Count == 0)
            {
                return;
            }

            var widths = ColumnWidths(writer, table, columnFont, cellFont);
            var rowHeight = cellFont.GetHeight() + 2 * CellPadding;

            writer.Row(table.Columns, widths, columnFont, rowHeight, true);
            foreach (var row in table.Rows)
            {
                if (!writer.Fits(rowHeight))
                {
                    writer.NewPage();
                    writer.Row(table.Columns, widths, columnFont, rowHeight, true);
                }

                writer.Row(row, widths, cellFont, rowHeight, false);
            }
        }

        /// <summary>
        /// Each column gets the width of its widest text; when they don't fit the page, wide
        /// columns give up width first and their text is cut with an ellipsis.
        /// </summary>
        private static double[] ColumnWidths(PageWriter writer, DocumentTable table, XFont columnFont, XFont cellFont)
        {
            var natural = new double[table.Columns.Count];
            for (var c = 0; c < natural.Length; c++)
            {
                var widest = writer.Measure(table.Columns[c], columnFont);
                foreach (var row in table.Rows)
                {
                    widest = Math.Max(widest, writer.Measure(row[c], cellFont));
                }

                natural[c] = widest + 2 * CellPadding;
            }

            var available = writer.ContentWidth;
            if (natural.Sum() <= available)
            {
                return natural;
            }

            // Find the cap that makes the capped widths fill the page exactly.
            var sorted = natural.OrderBy(w => w).ToArray();
            var remaining = available;
            var cap = available / natural.Length;
            for (var i = 0; i < sorted.Length; i++)
            {
                var share = remaining / (sorted.Length - i);
                if (sorted[i] > share)
                {
                    cap = share;
                    break;
                }

                remaining -= sorted[i];
            }

            return natural.Select(w => Math.Min(w, cap)).ToArray();
        }

        private sealed class PageWriter
        {
            private readonly PdfDocument _pdf;
            private readonly bool _landscape;
            private PdfPage _page;
            private XGraphics _gfx;
            private double _y;

            public PageWriter(PdfDocument pdf, bool landscape)
            {
                _pdf = pdf;
                _landscape = landscape;
            }

            public double ContentWidth => _page.Width.Point - 2 * Margin;

            private double Bottom => _page.Height.Point - Margin - 16;

            public void NewPage()
            {
                _gfx?.Dispose();
                _page = _pdf.AddPage();
                _page.Size = PageSize.A4;
                _page.Orientation = _landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
                _gfx = XGraphics.FromPdfPage(_page);
                _y = Margin;
            }

            public bool Fits(double height) => _y + height <= Bottom;

            public double Measure(string text, XFont font) => _gfx.MeasureString(text ?? "", font).Width;

            public void Gap(double height)
            {
                _y += height;
            }

            public void Line(string text, XFont font)
            {
                var height = font.GetHeight() * 1.2;
                if (!Fits(height))
                {
                    NewPage();
                }

                _gfx.DrawString(Fit(text, font, ContentWidth), font, XBrushes.Black,
                    new XRect(Margin, _y, ContentWidth, height), XStringFormats.TopLeft);
                _y += height;
            }

            public void Row(IReadOnlyList<string> cells, double[] widths, XFont font, double height, bool isHeader)
            {
                var x = Margin;
                var width = widths.Sum();
                if (isHeader)
                {
                    _gfx.DrawRectangle(XBrushes.LightGray, x, _y, width, height);
                }

                for (var c = 0; c < widths.Length; c++)
                {
                    var text = Fit((cells[c] ?? "").Replace("\r", " ").Replace("\n", " "), font, widths[c] - 2 * CellPadding);
                    _gfx.DrawString(text, font, XBrushes.Black,
                        new XRect(x + CellPadding, _y + CellPadding, widths[c] - 2 * CellPadding, height - 2 * CellPadding), XStringFormats.TopLeft);
                    x += widths[c];
                }

                _gfx.DrawLine(XPens.Gray, Margin, _y + height, Margin + width, _y + height);
                _y += height;
            }

            public void Finish()
            {
                _gfx?.Dispose();
                _gfx = null;
            }

            private string Fit(string text, XFont font, double width)
            {
                if (Measure(text, font) <= width)
                {
                    return text;
                }

                const string ellipsis = "…";
                var length = text.Length;
                while (length > 0 && Measure(text.Substring(0, length) + ellipsis, font) > width)
                {
                    // Jump close to the fitting length first, then step one character at a time.
                    var estimate = (int)(length * width / Measure(text.Substring(0, length) + ellipsis, font));
                    length = Math.Min(length - 1, Math.Max(estimate, 0));
                }

                return length == 0 ? "" : text.Substring(0, length) + ellipsis;
            }
        }
    }
}
