/*
 * Declares asynchronous scanner discovery and single-page scanning from a chosen scanner with
 * given settings.
 */
using LanmeMex.Domain.Models;

namespace LanmeMex.Application.Interfaces;

public interface IScannerService
{
    Task<IReadOnlyList<ScannerInfo>> DiscoverScannersAsync(CancellationToken cancellationToken = default);

    Task<ScanPage> ScanAsync(ScannerInfo scanner, ScanSettings settings, CancellationToken cancellationToken = default);
}
