/*
 * Sets a WIA scan item's region to start at the top-left corner and span the device's full bed at
 * the given resolution.
 */
using LanmeMex.Application.Interfaces;

namespace LanmeMex.Infrastructure.Wia;

public sealed partial class WiaScannerService : IWiaScanner
{
    private void TryAlignExtentsToBedSize(dynamic item, dynamic device, int dpi)
    {
        if (dpi <= 0) return;

        int bedW = TryGetIntProperty(device.Properties, "Horizontal Bed Size");
        int bedH = TryGetIntProperty(device.Properties, "Vertical Bed Size");

        // A non-positive bed size returns before any item property is changed.
        if (bedW <= 0 || bedH <= 0) return;

        // Sätt origo till 0,0 (Top Left)
        TrySetPropertyQuiet(item.Properties, "Horizontal Start Position", 0);
        TrySetPropertyQuiet(item.Properties, "Vertical Start Position", 0);

        // Sätt bredd och höjd baserat på DPI
        int xUnits = (int)((bedW / 1000.0) * dpi);
        int yUnits = (int)((bedH / 1000.0) * dpi);

        TrySetPropertyQuiet(item.Properties, "Horizontal Extent", xUnits);
        TrySetPropertyQuiet(item.Properties, "Vertical Extent", yUnits);
    }
}
