/*
 * Declares loading scan settings synchronously and saving them asynchronously.
 */
using LanmeMex.Domain.Models;

namespace LanmeMex.Application.Interfaces;

public interface ISettingsService
{
    ScanSettings Load();

    Task SaveAsync(ScanSettings settings, CancellationToken cancellationToken = default);
}
