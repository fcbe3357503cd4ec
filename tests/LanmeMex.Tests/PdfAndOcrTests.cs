/*
 * Checks OcrService and PdfService on BMP images of large black text drawn in memory. Each test
 * gets a fresh temp folder from the constructor, and Dispose removes it. OCR results are checked
 * for words and pixel bounds. Saved PDFs are read back with PdfPig to check page sizes, page order
 * and whether a text layer exists.
 */
using System.Drawing;
using System.Drawing.Imaging;
using LanmeMex.Domain.Models;
using LanmeMex.Infrastructure;
using UglyToad.PdfPig;
using Xunit;

namespace LanmeMex.Tests;

public sealed class PdfAndOcrTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lanmemex-pdf-" + Guid.NewGuid().ToString("N"));
    private readonly OcrService _ocr = new();

    public PdfAndOcrTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    // Large plain black text on white, as a BMP like the scans.
    private static byte[] DrawText(string text, int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
        using (var font = new Font("DejaVu Sans", 60, GraphicsUnit.Pixel))
        {
            g.Clear(Color.White);
            // The text starts 40 px from the top-left in a 60 px font, so every word lies inside
            // the 900x160 image that the bounds check expects.
            g.DrawString(text, font, Brushes.Black, 40, 40);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Bmp);
        return stream.ToArray();
    }

    [Fact]
    public async Task Ocr_returns_the_drawn_words_inside_the_image()
    {
        var result = await _ocr.RecognizeAsync(DrawText("CASA AMARELA", 900, 160));

        Assert.Equal((900, 160), (result.ImageWidthPx, result.ImageHeightPx));
        Assert.Equal(new[] { "CASA", "AMARELA" }, result.Words.Select(w => w.Text));
        Assert.All(result.Words, w => Assert.True(w.X >= 0 && w.Y >= 0 && w.X + w.Width <= 900 && w.Y + w.Height <= 160));
    }

    [Fact]
    public async Task Ocr_without_the_engine_fails_with_its_message()
    {
        // Points the service at a tesseract path inside the empty test folder, where no engine
        // exists.
        var missing = new OcrService(Path.Combine(_folder, "tesseract"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => missing.RecognizeAsync(DrawText("CASA", 300, 160)));
        Assert.Contains("Tesseract", error.Message);
    }

    [Fact]
    public async Task Pdf_has_one_page_per_scan_in_order_sized_by_dpi()
    {
        var document = new ScanDocument();
        document.Pages.Add(new ScanPage { ImageData = DrawText("B", 300, 600), Dpi = 150, Order = 2 });
        document.Pages.Add(new ScanPage { ImageData = DrawText("A", 600, 300), Dpi = 300, Order = 1 });
        var path = Path.Combine(_folder, "plain.pdf");

        await new PdfService(_ocr).SavePdfAsync(document, path);

        using var pdf = PdfDocument.Open(path);
        // Page size in points is pixels / dpi * 72. The Order 1 page, 600x300 at 300 dpi, is
        // 144x72, and the Order 2 page, 300x600 at 150 dpi, is 144x288. So pages follow Order, not
        // insertion order.
        Assert.Equal(new[] { (144.0, 72.0), (144.0, 288.0) }, pdf.GetPages().Select(p => (Math.Round(p.Width), Math.Round(p.Height))));
        // Without searchable the pages hold only images, so PdfPig finds no words.
        Assert.All(pdf.GetPages(), p => Assert.Empty(p.GetWords()));
    }

    [Fact]
    public async Task Searchable_pdf_carries_the_recognized_words()
    {
        var document = new ScanDocument();
        document.Pages.Add(new ScanPage { ImageData = DrawText("CASA AMARELA", 900, 160) });
        var path = Path.Combine(_folder, "searchable.pdf");

        await new PdfService(_ocr).SavePdfAsync(document, path, searchable: true);

        using var pdf = PdfDocument.Open(path);
        var text = string.Join(" ", pdf.GetPage(1).GetWords().Select(w => w.Text));
        Assert.Contains("CASA", text);
        Assert.Contains("AMARELA", text);
    }
}
