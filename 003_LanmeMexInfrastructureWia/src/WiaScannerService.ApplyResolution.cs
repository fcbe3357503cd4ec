using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Models;

namespace LanmeMex.Infrastructure.Wia;

public sealed partial class WiaScannerService : IWiaScanner
{
    private int ApplyResolution(dynamic item, dynamic device, int dpi)
    {
        SetResolutionProperties(item, dpi);
        int resolution = ReadResolution(item, dpi);

        // The device may silently apply a different value, so the read-back decides whether a
        // retry is needed.
        if (resolution != dpi)
        {
            _logger.Info("Resolução {0} DPI recusada na primeira tentativa; reajustando área de digitalização.", dpi);
            // Shrinking the scan window to a small area at the origin keeps the current extents
            // from exceeding the bed at the new resolution, which is a likely reason the first
            // attempt was rejected. The Quiet setters let the retry proceed even if some of these
            // properties are refused. The window is shrunk only when the bed size can be read, as
            // TryAlignExtentsToBedSize below then widens it again to the whole bed.
            if (TryGetIntProperty(device.Properties, "Horizontal Bed Size") > 0 && TryGetIntProperty(device.Properties, "Vertical Bed Size") > 0)
            {
                TrySetPropertyQuiet(item.Properties, "Horizontal Start Position", 0);
                TrySetPropertyQuiet(item.Properties, "Vertical Start Position", 0);
                TrySetPropertyQuiet(item.Properties, "Horizontal Extent", MinimumExtentPixels);
                TrySetPropertyQuiet(item.Properties, "Vertical Extent", MinimumExtentPixels);
            }
            SetResolutionProperties(item, dpi);
            resolution = ReadResolution(item, dpi);
        }

        // Extents are aligned using the applied resolution, which can differ from the requested
        // dpi.
        TryAlignExtentsToBedSize(item, device, resolution);
        return resolution;
    }

    private void SetResolutionProperties(dynamic item, int dpi)
    {
        TrySetProperty(item.Properties, "Horizontal Resolution", dpi);
        TrySetProperty(item.Properties, "Vertical Resolution", dpi);
    }
}
