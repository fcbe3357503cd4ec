using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Models;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace LanmeMex.Infrastructure;

/// <summary>
/// Writes one PDF page per scanned page, sized from the image's pixels and DPI. A searchable PDF
/// carries each recognized word over its box as fully transparent text.
/// </summary>
public sealed class PdfService : IPdfService
{
    private readonly IOcrService _ocrService;

    static PdfService()
    {
        // PDFsharp needs a font resolver to write text; it may be set only once per process.
        GlobalFontSettings.FontResolver ??= new SystemFontResolver();
    }

    public PdfService(IOcrService ocrService)
    {
        _ocrService = ocrService;
    }

    public async Task SavePdfAsync(ScanDocument document, string filePath, bool searchable = false, CancellationToken cancellationToken = default)
    {
        using var pdf = new PdfDocument();
        var transparent = new XSolidBrush(XColor.FromArgb(0, 0, 0, 0));
        foreach (var page in document.Pages.OrderBy(p => p.Order))
        {
            var ocr = searchable ? await _ocrService.RecognizeAsync(page.ImageData, cancellationToken).ConfigureAwait(false) : null;
            using var stream = new MemoryStream(page.ImageData);
            using var image = XImage.FromStream(stream);
            var scale = 72.0 / page.Dpi;
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(image.PixelWidth * scale);
            pdfPage.Height = XUnit.FromPoint(image.PixelHeight * scale);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            graphics.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
            if (ocr is null) continue;

            // Boxes are in the recognized image's pixels.
            var xScale = pdfPage.Width.Point / ocr.ImageWidthPx;
            var yScale = pdfPage.Height.Point / ocr.ImageHeightPx;
            foreach (var word in ocr.Words)
            {
                var font = new XFont(SystemFontResolver.FamilyName, Math.Max(word.Height * yScale, 1));
                graphics.DrawString(word.Text, font, transparent,
                    new XRect(word.X * xScale, word.Y * yScale, word.Width * xScale, word.Height * yScale), XStringFormats.TopLeft);
            }
        }

        pdf.Save(filePath);
    }

    /// <summary>
    /// Gives every family one system TrueType font: Arial on Windows, DejaVu Sans on Linux.
    /// </summary>
    private sealed class SystemFontResolver : IFontResolver
    {
        public const string FamilyName = "LanmeMex Sans";

        private static readonly string[] Candidates =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", "arial.ttf"),
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"
        };

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(FamilyName);

        public byte[] GetFont(string faceName)
        {
            var path = Candidates.FirstOrDefault(File.Exists)
                       ?? throw new FileNotFoundException("Nenhuma fonte TrueType do sistema foi encontrada para o texto do PDF.");
            return File.ReadAllBytes(path);
        }
    }
}
