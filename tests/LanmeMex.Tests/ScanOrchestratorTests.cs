/*
 * Drives ScanOrchestrator with real WIA and TWAIN services. The TWAIN side lists one source per
 * BMP file in the folder named by the NTWAIN_STANDIN_SOURCES environment variable. Each test gets
 * its own folder and writes source images into it, then checks discovery, the scanned bytes and
 * the refusal of an unknown interface. A recording logger captures warnings.
 */
using System.Drawing;
using System.Drawing.Imaging;
using LanmeMex.Application.Interfaces;
using LanmeMex.Application.Services;
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;
using LanmeMex.Infrastructure.Twain;
using LanmeMex.Infrastructure.Wia;
using Xunit;

namespace LanmeMex.Tests;

// The stand-in TWAIN sources are read from a process-wide variable, so these tests run one at a time.
[Collection("NTWAIN_STANDIN_SOURCES")]
public sealed class ScanOrchestratorTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lanmemex-twain-" + Guid.NewGuid().ToString("N"));
    private readonly RecordingLogger _logger = new();
    private readonly ScanOrchestrator _orchestrator;

    public ScanOrchestratorTests()
    {
        Directory.CreateDirectory(_folder);
        Environment.SetEnvironmentVariable("NTWAIN_STANDIN_SOURCES", _folder);
        _orchestrator = new ScanOrchestrator(new WiaScannerService(_logger), new TwainScannerService(_logger), _logger);
    }

    public void Dispose()
    {
        // Removing the variable keeps this folder from leaking into a later test.
        Environment.SetEnvironmentVariable("NTWAIN_STANDIN_SOURCES", null);
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Returns the file's bytes so a scan can be compared byte for byte with what the source holds.
    /// </summary>
    private byte[] WriteSource(string name, int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.CadetBlue);
        var path = Path.Combine(_folder, name + ".bmp");
        bitmap.Save(path, ImageFormat.Bmp);
        return File.ReadAllBytes(path);
    }

    [Fact]
    public async Task Discovery_lists_one_twain_scanner_per_source_and_logs_wia_failure()
    {
        WriteSource("Alfa", 20, 10);
        WriteSource("Beta", 10, 20);

        var scanners = await _orchestrator.DiscoverScannersAsync();

        Assert.Equal(new[] { "Alfa", "Beta" }, scanners.Select(s => s.Name));
        Assert.All(scanners, s => Assert.Equal(ScannerInterfaceType.Twain, s.InterfaceType));
        Assert.Contains(_logger.Warnings, w => w.StartsWith("Backend WIA indisponível"));
    }

    [Fact]
    public async Task Discovery_without_driver_manager_is_empty()
    {
        // This change comes after the orchestrator was built and still takes effect, so the folder
        // is read at discovery time. A folder that does not exist gives an empty list rather than
        // an error.
        Environment.SetEnvironmentVariable("NTWAIN_STANDIN_SOURCES", Path.Combine(_folder, "ausente"));

        var scanners = await _orchestrator.DiscoverScannersAsync();

        Assert.Empty(scanners);
    }

    [Fact]
    public async Task Scanning_a_twain_scanner_returns_its_image_at_the_requested_dpi()
    {
        var expected = WriteSource("Gama", 30, 15);
        var scanner = (await _orchestrator.DiscoverScannersAsync()).Single();

        var page = await _orchestrator.ScanAsync(scanner, new ScanSettings { ScannerId = scanner.Id, Dpi = 150, ColorMode = Domain.Enums.ColorMode.BlackAndWhite });

        // The page holds the source file's bytes unchanged, even though black and white was
        // requested, and it carries the requested 150 dpi.
        Assert.Equal(expected, page.ImageData);
        Assert.Equal(150, page.Dpi);
    }

    [Fact]
    public async Task Scanning_an_unknown_interface_is_refused()
    {
        var scanner = new ScannerInfo { Id = "x", Name = "x", InterfaceType = ScannerInterfaceType.Unknown };

        await Assert.ThrowsAsync<NotSupportedException>(() => _orchestrator.ScanAsync(scanner, new ScanSettings { ScannerId = "x" }));
    }

    private sealed class RecordingLogger : ILoggerService
    {
        public List<string> Warnings { get; } = new();

        public void Info(string format, params object[] args)
        {
        }

        public void Warn(string format, params object[] args)
        {
            // Messages are formatted before storing, so assertions can match text prefixes. The
            // list itself serves as the lock.
            lock (Warnings) Warnings.Add(string.Format(format, args));
        }
    }
}
