/*
 * Lists the colour modes; Color is zero, so it is the default.
 */
namespace LanmeMex.Domain.Enums;

public enum ColorMode
{
    Color,
    Grayscale,
    BlackAndWhite
}
