/*
 * Both levels share Write, which formats the message before taking a lock, so calls from several
 * threads append whole lines without interleaving.
 */
using LanmeMex.Application.Interfaces;

namespace LanmeMex.Infrastructure;

/// <summary>
/// Writes one timestamped line per call to LanmeMex\lanmemex.log under the user's local
/// application data.
/// </summary>
public sealed class FileLoggerService : ILoggerService
{
    private readonly object _gate = new();
    private readonly string _filePath;

    public FileLoggerService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeMex");
        // Created once here so every later append finds the folder.
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "lanmemex.log");
    }

    public void Info(string format, params object[] args) => Write("INFO", format, args);

    public void Warn(string format, params object[] args) => Write("WARN", format, args);

    private void Write(string level, string format, object[] args)
    {
        // A format string with more placeholders than arguments throws FormatException here,
        // before the lock.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {string.Format(format, args)}{Environment.NewLine}";
        lock (_gate)
        {
            File.AppendAllText(_filePath, line);
        }
    }
}
