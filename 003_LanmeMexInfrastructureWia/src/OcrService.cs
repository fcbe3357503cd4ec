/*
 * Writes the image to a temporary file, runs Tesseract on it with Portuguese and TSV output sent
 * to standard output, and turns that table into word boxes in image pixels. A failure to start the
 * program or a nonzero exit code becomes an InvalidOperationException carrying the reason, and the
 * temporary file is removed in every case.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Models;

namespace LanmeMex.Infrastructure;

/// <summary>
/// Recognizes Portuguese text with the Tesseract command-line program and reads its TSV output.
/// </summary>
public sealed class OcrService : IOcrService
{
    private readonly string _enginePath;

    public OcrService(string enginePath = "tesseract")
    {
        _enginePath = enginePath;
    }

    public async Task<OcrPageResult> RecognizeAsync(byte[] imageData, CancellationToken cancellationToken = default)
    {
        // GetTempFileName creates an empty, uniquely named file, which is then filled with the
        // image bytes.
        var imagePath = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(imagePath, imageData);
            var startInfo = new ProcessStartInfo(_enginePath, $"\"{imagePath}\" stdout -l por tsv")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };

            Process process;
            try
            {
                process = Process.Start(startInfo)!;
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException($"Não foi possível executar o Tesseract ('{_enginePath}'): {ex.Message}", ex);
            }

            using (process)
            {
                // Standard error is read at the same time as standard output, so a full error pipe
                // cannot stall the process while output is still being read.
                var errorTask = process.StandardError.ReadToEndAsync();
                var tsv = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                var error = await errorTask.ConfigureAwait(false);
                process.WaitForExit();
                // Cancellation is checked only once Tesseract has finished; the process itself is
                // not stopped.
                cancellationToken.ThrowIfCancellationRequested();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"O Tesseract falhou (código {process.ExitCode}): {error.Trim()}");
                }

                return ParseTsv(tsv);
            }
        }
        finally
        {
            File.Delete(imagePath);
        }
    }

    // Columns: level page_num block_num par_num line_num word_num left top width height conf text.
    // Level 1 is the page, whose box is the whole image; level 5 rows are words.
    private static OcrPageResult ParseTsv(string tsv)
    {
        int width = 0, height = 0;
        var words = new List<OcrWord>();
        // Skip(1) drops the header row; splitting on '\n' leaves a trailing empty entry, which the
        // column check below skips.
        foreach (var line in tsv.Split('\n').Skip(1))
        {
            var columns = line.TrimEnd('\r').Split('\t');
            if (columns.Length < 10) continue;
            // Only integer columns are parsed; the confidence column, which can hold decimals, is
            // never read.
            int Column(int index) => int.Parse(columns[index], CultureInfo.InvariantCulture);

            var level = Column(0);
            if (level == 1)
            {
                width = Column(8);
                height = Column(9);
            }
            else if (level == 5 && columns.Length > 11 && !string.IsNullOrWhiteSpace(columns[11]))
            {
                // A row 5, 1, 1, 1, 1, 1, 120, 40, 80, 22, 96, Olá gives the word Olá at 120, 40
                // sized 80 by 22.
                words.Add(new OcrWord { Text = columns[11].Trim(), X = Column(6), Y = Column(7), Width = Column(8), Height = Column(9) });
            }
        }

        // Without a level-1 row the image size stays 0 by 0.
        return new OcrPageResult { ImageWidthPx = width, ImageHeightPx = height, Words = words };
    }
}
