/*
 * Puts the WIA and TWAIN scanner backends behind one scanner service. Discovery queries WIA and
 * then TWAIN. A backend that fails gives an empty list and a logged warning. The two lists are
 * joined with WIA devices first. Scanning picks the backend from the scanner's interface type.
 */
using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;

namespace LanmeMex.Application.Services;

public sealed class ScanOrchestrator : IScannerService
{
    private readonly IWiaScanner _wiaScanner;
    private readonly ITwainScanner _twainScanner;
    private readonly ILoggerService _logger;

    public ScanOrchestrator(IWiaScanner wiaScanner, ITwainScanner twainScanner, ILoggerService logger)
    {
        _wiaScanner = wiaScanner;
        _twainScanner = twainScanner;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ScannerInfo>> DiscoverScannersAsync(CancellationToken cancellationToken = default)
    {
        // The backends are awaited one after the other, not in parallel, and the WIA list comes
        // before the TWAIN list in the result.
        var wiaDevices = await DiscoverSafelyAsync("WIA", _wiaScanner.DiscoverAsync, cancellationToken).ConfigureAwait(false);
        var twainDevices = await DiscoverSafelyAsync("TWAIN", _twainScanner.DiscoverAsync, cancellationToken).ConfigureAwait(false);
        _logger.Info("Discovered {0} WIA device(s) and {1} TWAIN device(s)", wiaDevices.Count, twainDevices.Count);
        return [.. wiaDevices, .. twainDevices];
    }

    private async Task<IReadOnlyList<ScannerInfo>> DiscoverSafelyAsync(
        string backendName,
        Func<CancellationToken, Task<IReadOnlyList<ScannerInfo>>> discover,
        CancellationToken cancellationToken)
    {
        // Any exception, cancellation included, is logged and swallowed, so one broken backend
        // cannot hide the other's devices.
        try
        {
            return await discover(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warn("Backend {0} indisponível: {1}", backendName, ex.Message);
            return [];
        }
    }

    /// <summary>
    /// Only Wia and Twain are routed. Any other interface type throws NotSupportedException at once
    /// instead of returning a faulted task.
    /// </summary>
    public Task<ScanPage> ScanAsync(ScannerInfo scanner, ScanSettings settings, CancellationToken cancellationToken = default) =>
        scanner.InterfaceType switch
        {
            ScannerInterfaceType.Wia => _wiaScanner.ScanAsync(scanner, settings, cancellationToken),
            ScannerInterfaceType.Twain => _twainScanner.ScanAsync(scanner, settings, cancellationToken),
            _ => throw new NotSupportedException($"Scanner interface '{scanner.InterfaceType}' is not supported.")
        };
}
