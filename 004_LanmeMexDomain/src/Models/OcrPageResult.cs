/*
 * Holds one page's OCR words and the page image's pixel size.
 */
namespace LanmeMex.Domain.Models;

public sealed class OcrPageResult
{
    public required int ImageWidthPx  { get; init; }
    public required int ImageHeightPx { get; init; }
    public required IReadOnlyList<OcrWord> Words { get; init; }
}
