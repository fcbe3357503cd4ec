/*
 * Scan options for one scanner plus window and theme preferences, with a default for every value
 * except ScannerId.
 */
namespace LanmeMex.Domain.Models;

using LanmeMex.Domain.Enums;

public sealed class ScanSettings
{
    /// <summary>
    /// Required, so every instance must name a scanner when it is created.
    /// </summary>
    public required string ScannerId { get; set; }
    public ScanSource Source { get; set; } = ScanSource.Flatbed;
    public int Dpi { get; set; } = 300;
    public ColorMode ColorMode { get; set; } = ColorMode.Color;
    public OutputFormat Format { get; set; } = OutputFormat.Pdf;
    public int JpegQuality { get; set; } = 90;
    public string OutputFolder { get; set; } = string.Empty;
    public bool ClearAfterSave { get; set; } = true;
    public bool WindowMaximized { get; set; } = true;
    public ThemePreference ThemePreference { get; set; } = ThemePreference.FollowSystem;
}
