/*
 * Lists where pages are fed from; Flatbed is the zero default.
 */
namespace LanmeMex.Domain.Enums;

public enum ScanSource
{
    Flatbed,
    Adf,
    AdfDuplex
}
