namespace LanmeMex.Infrastructure.Wia;

/// <summary>
/// WIA automation's Property.SubType values that GetSupportedResolutions reads.
/// </summary>
internal enum WiaSubType
{
    Range = 1,
    List = 2
}
