/*
 * Lists the output formats; Png is zero and so the enum default.
 */
namespace LanmeMex.Domain.Enums;

public enum OutputFormat
{
    Png,
    Jpeg,
    Pdf,
    SearchablePdf,
    Tiff
}
