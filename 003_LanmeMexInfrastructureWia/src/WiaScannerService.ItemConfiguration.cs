using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;

namespace LanmeMex.Infrastructure.Wia;

public sealed partial class WiaScannerService : IWiaScanner
{
    /// <summary>
    /// Prepara a captura num item WIA: intenção e tipo de dado conforme o modo de cor,
    /// e a resolução mais próxima que o scanner aceita.
    /// </summary>
    /// <returns>A resolução (DPI) efetivamente aplicada no item.</returns>
    private int TryConfigureItem(dynamic item, dynamic device, ScanSettings settings)
    {
        // Any colour mode not listed here, including ones added later, falls through to the (1, 3)
        // intent and data-type pair.
        var (intent, dataType) = settings.ColorMode switch
        {
            ColorMode.Grayscale => (2, 2),
            ColorMode.BlackAndWhite => (4, 0),
            _ => (1, 3)
        };

        // A rejected intent is tolerated quietly, while the data type goes through the non-quiet
        // setter.
        TrySetPropertyQuiet(item.Properties, "Current Intent", intent);
        TrySetProperty(item.Properties, "Data Type", dataType);

        var snappedDpi = SnapToSupportedResolution(item, settings.Dpi);
        var appliedDpi = ApplyResolution(item, device, snappedDpi);

        // This compares against the requested DPI, not the snapped one, so snapping alone to a
        // different supported value logs a warning.
        if (appliedDpi != settings.Dpi)
            _logger.Warn("Scanner não aceitou {0} DPI; digitalizando em {1} DPI.", settings.Dpi, appliedDpi);
        else
            _logger.Info("Resolução confirmada pelo scanner: {0} DPI.", appliedDpi);

        return appliedDpi;
    }
}
