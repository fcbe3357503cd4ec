/*
 * One scanned page image with its DPI, rotation, mirroring and position.
 */
namespace LanmeMex.Domain.Models;

public sealed class ScanPage
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required byte[] ImageData { get; set; }
    /// <summary>
    /// Defaults to 300 when not set.
    /// </summary>
    public int Dpi { get; set; } = 300;
    public int RotationDegrees { get; set; }
    public bool IsMirrored { get; set; }
    public int Order { get; set; }
}
