/*
 * Declares asynchronously saving a scanned document to a file, optionally searchable.
 */
using LanmeMex.Domain.Models;

namespace LanmeMex.Application.Interfaces;

public interface IPdfService
{
    Task SavePdfAsync(ScanDocument document, string filePath, bool searchable = false, CancellationToken cancellationToken = default);
}
