/*
 * Names the scanner driver interfaces; Unknown is zero, the default value.
 */
namespace LanmeMex.Domain.Enums;

public enum ScannerInterfaceType
{
    Unknown,
    Wia,
    Twain
}
