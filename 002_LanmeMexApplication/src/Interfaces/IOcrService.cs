/*
 * Declares asynchronous text recognition of image bytes into a page result.
 */
using LanmeMex.Domain.Models;

namespace LanmeMex.Application.Interfaces;

public interface IOcrService
{
    Task<OcrPageResult> RecognizeAsync(byte[] imageData, CancellationToken cancellationToken = default);
}
