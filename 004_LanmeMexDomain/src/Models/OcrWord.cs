/*
 * One OCR-recognized word with its box, given as X, Y, Width and Height.
 */
namespace LanmeMex.Domain.Models;

public sealed class OcrWord
{
    public required string Text   { get; init; }
    public required double X      { get; init; }
    public required double Y      { get; init; }
    public required double Width  { get; init; }
    public required double Height { get; init; }
}
