/*
 * Round-trips ScanSettings through SettingsService's JSON file in a per-test temp folder, and
 * checks the defaults when no file exists.
 */
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;
using LanmeMex.Infrastructure;
using Xunit;

namespace LanmeMex.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lanmemex-settings-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The test never creates these folders, so SaveAsync must create the missing directories
    /// itself.
    /// </summary>
    private string FilePath => Path.Combine(_folder, "LanmeMex", "settings.json");

    public void Dispose()
    {
        // The load-only test never writes, so the folder may not exist.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task Saved_settings_come_back_from_a_new_instance()
    {
        var saved = new ScanSettings
        {
            ScannerId = "scanner-1",
            Source = ScanSource.AdfDuplex,
            Dpi = 600,
            ColorMode = ColorMode.Grayscale,
            Format = OutputFormat.Tiff,
            JpegQuality = 55,
            OutputFolder = @"C:\Digitalizações",
            ClearAfterSave = false,
            WindowMaximized = false,
            ThemePreference = ThemePreference.Dark
        };

        await new SettingsService(FilePath).SaveAsync(saved);
        var loaded = new SettingsService(FilePath).Load();

        // One tuple compare checks all ten fields and shows both sides on failure. The values are
        // read by a separate instance, so they come from the file.
        Assert.Equal(
            (saved.ScannerId, saved.Source, saved.Dpi, saved.ColorMode, saved.Format, saved.JpegQuality, saved.OutputFolder, saved.ClearAfterSave, saved.WindowMaximized, saved.ThemePreference),
            (loaded.ScannerId, loaded.Source, loaded.Dpi, loaded.ColorMode, loaded.Format, loaded.JpegQuality, loaded.OutputFolder, loaded.ClearAfterSave, loaded.WindowMaximized, loaded.ThemePreference));
        // Enums are kept as their numbers: Tiff is 4.
        Assert.Contains("\"Format\":4", File.ReadAllText(FilePath));
    }

    [Fact]
    public void Load_without_a_file_gives_the_defaults()
    {
        var loaded = new SettingsService(FilePath).Load();

        Assert.Equal(string.Empty, loaded.ScannerId);
        Assert.Equal(300, loaded.Dpi);
        Assert.Equal(OutputFormat.Pdf, loaded.Format);
        Assert.True(loaded.WindowMaximized);
    }
}
