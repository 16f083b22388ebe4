// Stand-in for the ceTe.DynamicPDF package (not served here): finds a TrueType font on the machine for PDFsharp to embed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace ceTe.DynamicPDF
{
    /// <summary>
    /// Looks for DejaVu Sans (Debian's fonts-dejavu-core), Liberation Sans or Arial in the
    /// directory named by the DYNAMICPDF_FONT_DIR environment variable and in the usual font
    /// directories, whatever family the report asks for.
    /// </summary>
    internal sealed class SystemFontResolver : IFontResolver
    {
        public const string FamilyName = "Report Sans";

        public static readonly SystemFontResolver Instance = new SystemFontResolver();

        private static readonly string[][] Candidates =
        {
            new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf" },
            new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf" },
            new[] { "arial.ttf", "arialbd.ttf" },
            new[] { "Arial.ttf", "Arial Bold.ttf" },
        };

        private readonly Lazy<string[]> _files = new Lazy<string[]>(FindFiles);

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // No italic file is ever loaded: the third argument asks PDFsharp to slant the regular
            // or bold face.
            return new FontResolverInfo(bold ? "bold" : "regular", false, italic);
        }

        public byte[] GetFont(string faceName)
        {
            var files = _files.Value;
            return File.ReadAllBytes(faceName == "bold" ? files[1] : files[0]);
        }

        private static string[] FindFiles()
        {
            var directories = new List<string>();
            var configured = Environment.GetEnvironmentVariable("DYNAMICPDF_FONT_DIR");
            if (!string.IsNullOrEmpty(configured))
            {
                directories.Add(configured);
            }

            directories.Add(Path.Combine(AppContext.BaseDirectory, "fonts"));
            directories.Add("/usr/share/fonts");
            directories.Add("/usr/local/share/fonts");
            directories.Add(Environment.GetFolderPath(Environment.SpecialFolder.Fonts));

            var found = directories
                .Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d))
                .SelectMany(d => Directory.EnumerateFiles(d, "*.ttf", SearchOption.AllDirectories))
                .GroupBy(Path.GetFileName)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var pair in Candidates)
            {
                if (found.TryGetValue(pair[0], out var regular))
                {
                    // When only the regular file of a pair is found, bold text is drawn with the
                    // regular face, and PDFsharp is not asked to simulate bold.
                    return new[] { regular, found.TryGetValue(pair[1], out var bold) ? bold : regular };
                }
            }

            throw new InvalidOperationException(
                "No font for the PDF report: install DejaVu Sans (fonts-dejavu-core) or set DYNAMICPDF_FONT_DIR to a folder holding DejaVuSans.ttf.");
        }
    }
}
