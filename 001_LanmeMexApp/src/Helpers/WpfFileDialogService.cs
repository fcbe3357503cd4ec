/*
 * Shows a save dialog preset for the requested output format and returns the chosen path, or null
 * if the user backs out.
 */
using System.IO;
using LanmeMex.Domain.Enums;
using Microsoft.Win32;

namespace LanmeMex.App.Helpers;

public interface IFileDialogService
{
    /// <summary>Returns the chosen path or null when the user cancels.</summary>
    string? PromptSaveFile(OutputFormat format, string initialFolder);
}

public sealed class WpfFileDialogService : IFileDialogService
{
    public string? PromptSaveFile(OutputFormat format, string initialFolder)
    {
        (string ext, string filter) = format switch
        {
            OutputFormat.Png    => ("png",  "Imagem PNG (*.png)|*.png"),
            OutputFormat.Jpeg   => ("jpg",  "Imagem JPEG (*.jpg)|*.jpg"),
            OutputFormat.Tiff   => ("tiff", "Imagem TIFF (*.tiff)|*.tiff"),
            OutputFormat.SearchablePdf => ("pdf",  "PDF pesquisável (*.pdf)|*.pdf"),
            _                   => ("pdf",  "Documento PDF (*.pdf)|*.pdf"),
        };

        // A missing initialFolder falls back to Documents; the suggested name uses local time,
        // giving Digitalizacao_yyyyMMdd_HHmmss.jpg for Jpeg.
        var dlg = new SaveFileDialog
        {
            DefaultExt = ext,
            Filter = filter,
            InitialDirectory = Directory.Exists(initialFolder) ? initialFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = $"Digitalizacao_{DateTime.Now:yyyyMMdd_HHmmss}.{ext}",
        };

        // ShowDialog returns bool?, so both false and null yield null.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }
}
