/*
 * Each edit decodes the given bytes into a fresh Bitmap through Load, changes it and re-encodes it
 * with EncodePng, so callers hand in and get back plain byte arrays and own no GDI+ objects.
 * SaveAsync decodes the same way and writes PNG, TIFF or JPEG on a pool thread; any other format
 * is refused there.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;

namespace LanmeMex.Infrastructure;

/// <summary>
/// Edits and saves page images with System.Drawing; every edit returns new PNG bytes so nothing
/// is lost between edits.
/// </summary>
public sealed class ImageService : IImageService
{
    /// <summary>
    /// Degrees are reduced to quarter turns 0..3: 90 gives 1, -90 gives -1 and then 3 (Rotate270,
    /// one turn counterclockwise), and 450 gives 1. Division truncates, so 135 counts as one
    /// quarter turn and 45 as none.
    /// </summary>
    public byte[] Rotate(byte[] imageData, int degrees)
    {
        // Quarter turns: positive degrees turn clockwise, negative ones the other way.
        var rotation = (((degrees / 90 % 4) + 4) % 4) switch
        {
            1 => RotateFlipType.Rotate90FlipNone,
            2 => RotateFlipType.Rotate180FlipNone,
            3 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone
        };
        using var bitmap = Load(imageData);
        bitmap.RotateFlip(rotation);
        return EncodePng(bitmap);
    }

    public byte[] Mirror(byte[] imageData)
    {
        // Drawn left to right onto a new bitmap, pixel for pixel: libgdiplus leaves RotateFlip's
        // flips undone.
        using var bitmap = Load(imageData);
        using var mirrored = new Bitmap(bitmap.Width, bitmap.Height);
        using (var graphics = Graphics.FromImage(mirrored))
        {
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // The three points are where the source's top-left, top-right and bottom-left corners
            // land, so the left and right edges swap. NearestNeighbor with the Half offset keeps
            // sampling from blending neighbouring pixels.
            graphics.DrawImage(bitmap, new[] { new Point(bitmap.Width, 0), new Point(0, 0), new Point(bitmap.Width, bitmap.Height) });
        }

        return EncodePng(mirrored);
    }

    public byte[] Crop(byte[] imageData, int x, int y, int width, int height)
    {
        using var bitmap = Load(imageData);
        // Keeps the source pixel format; a rectangle not fully inside the image throws.
        using var cropped = bitmap.Clone(new Rectangle(x, y, width, height), bitmap.PixelFormat);
        return EncodePng(cropped);
    }

    public Task SaveAsync(ScanPage page, string filePath, OutputFormat format, int jpegQuality, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            using var bitmap = Load(page.ImageData);
            switch (format)
            {
                case OutputFormat.Png:
                    bitmap.Save(filePath, ImageFormat.Png);
                    break;
                case OutputFormat.Tiff:
                    bitmap.Save(filePath, ImageFormat.Tiff);
                    break;
                case OutputFormat.Jpeg:
                    // Looks up the installed JPEG encoder by its format Guid, because only the
                    // codec-based Save overload accepts the 0 to 100 quality parameter.
                    var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (var parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)jpegQuality);
                        bitmap.Save(filePath, codec, parameters);
                    }
                    break;
                default:
                    // The PDF formats, and any other value, end here; the view model sends PDF
                    // output to the PDF service instead.
                    throw new NotSupportedException($"O formato {format} é salvo pelo serviço de PDF.");
            }
        }, cancellationToken);

    private static Bitmap Load(byte[] imageData)
    {
        // The copy frees the bitmap from the stream, which GDI+ otherwise needs for its lifetime.
        using var stream = new MemoryStream(imageData);
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    private static byte[] EncodePng(Image image)
    {
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        // ToArray copies the written bytes, so the stream can be disposed.
        return stream.ToArray();
    }
}
