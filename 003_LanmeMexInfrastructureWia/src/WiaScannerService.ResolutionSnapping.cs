/*
 * Reads an item's horizontal resolution and snaps a requested DPI to a value the scanner reports
 * as supported, logging the list and any substitution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeMex.Application.Interfaces;

namespace LanmeMex.Infrastructure.Wia
{
    public sealed partial class WiaScannerService : IWiaScanner
    {
        private int ReadResolution(dynamic item, int fallbackDpi)
        {
            int resolution = TryGetIntProperty(item.Properties, "Horizontal Resolution");
            return resolution > 0 ? resolution : fallbackDpi;
        }

        private int SnapToSupportedResolution(dynamic item, int requestedDpi)
        {
            IReadOnlyList<int> supportedResolutions = GetSupportedResolutions(item);
            // An empty list gives no constraint, so the request passes through unchanged.
            if (supportedResolutions.Count == 0)
            {
                return requestedDpi;
            }
            _logger.Info("Resoluções suportadas pelo scanner: {0}", string.Join(", ", supportedResolutions));
            if (supportedResolutions.Contains(requestedDpi))
            {
                return requestedDpi;
            }
            // Ties go to the higher value. With 150, 300 and 600 supported, a request of 450 is
            // 150 away from both 300 and 600, and 600 is chosen.
            int nearest = supportedResolutions.OrderBy(v => Math.Abs(v - requestedDpi)).ThenByDescending(v => v).First();
            _logger.Warn("{0} DPI não está na lista suportada; usando o valor mais próximo: {1} DPI.", requestedDpi, nearest);
            return nearest;
        }
    }
}
