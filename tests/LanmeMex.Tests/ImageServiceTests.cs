/*
 * Exercises ImageService's byte-array transforms and file output. Each test draws a small bitmap
 * in memory, encodes it as BMP, passes the bytes through the service and decodes the result to
 * check its size and where a marked pixel ends up. SaveAsync writes into a throwaway temp folder.
 */
using System.Drawing;
using System.Drawing.Imaging;
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;
using LanmeMex.Infrastructure;
using Xunit;

namespace LanmeMex.Tests;

public sealed class ImageServiceTests
{
    private readonly ImageService _service = new();

    // A 40x20 white BMP, as scans arrive, with its top-left pixel marked red.
    private static byte[] MarkedBmp()
    {
        using var bitmap = new Bitmap(40, 20);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
        bitmap.SetPixel(0, 0, Color.Red);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Bmp);
        return stream.ToArray();
    }

    /// <summary>
    /// Decodes whatever format the service returned, because GDI+ reads the format from the stream
    /// content.
    /// </summary>
    private static Bitmap Decode(byte[] data) => new(new MemoryStream(data));

    /// <summary>
    /// Accepts near-red rather than exactly 255,0,0, so small colour shifts from re-encoding still
    /// count as the mark.
    /// </summary>
    private static bool IsRed(Color c) => c.R > 200 && c.G < 60 && c.B < 60;

    /// <summary>
    /// Arguments are degrees, height, width, then mark position. A 40x20 image turned 90 degrees is
    /// 20 wide and 40 high, and its top-left mark must land at (19,0), so positive degrees turn
    /// clockwise. -90 sends it to (0,39), and 180 keeps the size and sends it to (39,19).
    /// </summary>
    [Theory]
    [InlineData(90, 40, 20, 19, 0)]
    [InlineData(-90, 40, 20, 0, 39)]
    [InlineData(180, 20, 40, 39, 19)]
    public void Rotate_turns_the_image_and_carries_the_marked_corner(int degrees, int expectedHeight, int expectedWidth, int markX, int markY)
    {
        using var rotated = Decode(_service.Rotate(MarkedBmp(), degrees));

        Assert.Equal(expectedWidth, rotated.Width);
        Assert.Equal(expectedHeight, rotated.Height);
        Assert.True(IsRed(rotated.GetPixel(markX, markY)));
    }

    [Fact]
    public void Mirror_carries_the_mark_to_the_other_side()
    {
        using var mirrored = Decode(_service.Mirror(MarkedBmp()));

        Assert.True(IsRed(mirrored.GetPixel(39, 0)));
        // Checking the old corner too proves the mark moved rather than being copied.
        Assert.False(IsRed(mirrored.GetPixel(0, 0)));
    }

    [Fact]
    public void Crop_keeps_the_rectangle()
    {
        using var source = new Bitmap(40, 20);
        using (var g = Graphics.FromImage(source)) g.Clear(Color.White);
        source.SetPixel(12, 6, Color.Red);
        using var stream = new MemoryStream();
        source.Save(stream, ImageFormat.Bmp);

        // Crop takes x, y, width, height. The red pixel at (12,6) lands at (12-10, 6-5) = (2,1) in
        // the 8x4 result, while the result's origin (10,5) is white.
        using var cropped = Decode(_service.Crop(stream.ToArray(), 10, 5, 8, 4));

        Assert.Equal(new Size(8, 4), cropped.Size);
        Assert.True(IsRed(cropped.GetPixel(2, 1)));
        Assert.False(IsRed(cropped.GetPixel(0, 0)));
    }

    [Fact]
    public async Task SaveAsync_writes_png_jpeg_and_tiff_and_honours_jpeg_quality()
    {
        var folder = Path.Combine(Path.GetTempPath(), "lanmemex-img-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // Noise from a fixed seed is repeatable and compresses poorly, so JPEG size clearly
            // tracks quality.
            using var noisy = new Bitmap(200, 100);
            var random = new Random(1);
            for (var x = 0; x < 200; x++)
                for (var y = 0; y < 100; y++)
                    noisy.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            using var stream = new MemoryStream();
            noisy.Save(stream, ImageFormat.Bmp);
            var page = new ScanPage { ImageData = stream.ToArray() };

            foreach (var (format, name) in new[] { (OutputFormat.Png, "a.png"), (OutputFormat.Jpeg, "a.jpg"), (OutputFormat.Tiff, "a.tiff") })
            {
                var path = Path.Combine(folder, name);
                await _service.SaveAsync(page, path, format, 90);
                // Image.FromFile keeps the file open until disposed, so each image is released
                // before the folder is deleted.
                using var loaded = Image.FromFile(path);
                Assert.Equal(new Size(200, 100), loaded.Size);
            }

            var low = Path.Combine(folder, "low.jpg");
            await _service.SaveAsync(page, low, OutputFormat.Jpeg, 10);
            Assert.True(new FileInfo(low).Length < new FileInfo(Path.Combine(folder, "a.jpg")).Length);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
