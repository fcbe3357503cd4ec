/*
 * Declares the TWAIN backend's device discovery and page scanning, which ScanOrchestrator uses for
 * Twain-type scanners.
 */
using LanmeMex.Domain.Models;

namespace LanmeMex.Application.Interfaces;

public interface ITwainScanner
{
    Task<IReadOnlyList<ScannerInfo>> DiscoverAsync(CancellationToken cancellationToken = default);

    Task<ScanPage> ScanAsync(ScannerInfo scanner, ScanSettings settings, CancellationToken cancellationToken = default);
}
