/*
 * Reads and writes the shared settings object with one static DataContractJsonSerializer at a
 * single path chosen by the caller; App passes DefaultFilePath.
 */
using System.Runtime.Serialization.Json;
using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Models;

namespace LanmeMex.Infrastructure;

/// <summary>
/// Keeps <see cref="ScanSettings"/> as a JSON file; enums are written as their numbers.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly DataContractJsonSerializer Serializer = new(typeof(ScanSettings));

    private readonly string _filePath;

    public SettingsService(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>LanmeMex\settings.json under the user's roaming application data.</summary>
    public static string DefaultFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanmeMex", "settings.json");

    public ScanSettings Load()
    {
        if (!File.Exists(_filePath))
        {
            // With no file yet the defaults are used, with ScannerId set empty rather than left
            // unset.
            return new ScanSettings { ScannerId = string.Empty };
        }

        using var stream = File.OpenRead(_filePath);
        return (ScanSettings)Serializer.ReadObject(stream);
    }

    public async Task SaveAsync(ScanSettings settings, CancellationToken cancellationToken = default)
    {
        // Creates the folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        using var buffer = new MemoryStream();
        // Serializing into memory first means FileMode.Create truncates the file only once the
        // whole JSON exists.
        Serializer.WriteObject(buffer, settings);
        buffer.Position = 0;
        using var file = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        await buffer.CopyToAsync(file, 81920, cancellationToken).ConfigureAwait(false);
    }
}
