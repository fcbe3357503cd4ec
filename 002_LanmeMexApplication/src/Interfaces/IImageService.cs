/*
 * Declares edits that take and return image bytes, and an asynchronous save of a scanned page in a
 * chosen format.
 */
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;

namespace LanmeMex.Application.Interfaces;

public interface IImageService
{
    byte[] Rotate(byte[] imageData, int degrees);

    byte[] Mirror(byte[] imageData);

    byte[] Crop(byte[] imageData, int x, int y, int width, int height);

    Task SaveAsync(ScanPage page, string filePath, OutputFormat format, int jpegQuality, CancellationToken cancellationToken = default);
}
