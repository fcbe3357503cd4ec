/*
 * Describes a detected scanner: its id, name, driver interface, feed sources and resolutions.
 */
namespace LanmeMex.Domain.Models;

using LanmeMex.Domain.Enums;

public sealed class ScannerInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required ScannerInterfaceType InterfaceType { get; init; }
    /// <summary>
    /// Flatbed is assumed unless stated; ADF and duplex default to false.
    /// </summary>
    public bool SupportsFlatbed { get; init; } = true;
    public bool SupportsAdf { get; init; }
    public bool SupportsAdfDuplex { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<int> SupportedResolutions { get; init; } = Array.Empty<int>();
}
