/*
 * Holds the scanner list, the scan options and the scanned pages that the main window binds to.
 * The option properties read and write the shared ScanSettings object directly and save it
 * whenever a value really changes. Commands run through RunAsync or Edit, which turn any exception
 * into a Status message and a log warning instead of letting it escape. Each scanned page is kept
 * twice: as a ScanPage model in the document, which the PDF and image services save, and as a
 * PageViewModel wrapper in Pages for the view.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanmeMex.App.Helpers;
using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;

namespace LanmeMex.App.ViewModels;

/// <summary>
/// Drives the main window: scanners and scan options, the scanned pages and their edits, saving,
/// and the theme. Every choice is written to <see cref="ScanSettings"/> and saved at once.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Also the master list of sources: OnSelectedScannerChanged offers only keys found here,
    /// filtered by the scanner's support flags.
    /// </summary>
    private static readonly Dictionary<ScanSource, string> SourceLabels = new()
    {
        [ScanSource.Flatbed] = "Mesa",
        [ScanSource.Adf] = "Alimentador",
        [ScanSource.AdfDuplex] = "Alimentador (frente e verso)"
    };

    private readonly IScannerService _scannerService;
    private readonly IImageService _imageService;
    private readonly IPdfService _pdfService;
    private readonly ISettingsService _settingsService;
    private readonly IThemeService _themeService;
    private readonly IFileDialogService _fileDialogService;
    private readonly ILoggerService _logger;
    /// <summary>
    /// The same object App loads at startup and saves again at exit, so every change made here is
    /// also written then.
    /// </summary>
    private readonly ScanSettings _settings;
    /// <summary>
    /// Pages in scan order; the PDF and image services read from this, while Pages holds the
    /// matching wrappers for display.
    /// </summary>
    private readonly ScanDocument _document = new();

    [ObservableProperty]
    private ScannerInfo? selectedScanner;

    [ObservableProperty]
    private PageViewModel? selectedPage;

    /// <summary>
    /// The crop rectangle is in pixels of the selected page's current image and is passed to the
    /// Crop command as given.
    /// </summary>
    [ObservableProperty]
    private int cropX;

    [ObservableProperty]
    private int cropY;

    [ObservableProperty]
    private int cropWidth;

    [ObservableProperty]
    private int cropHeight;

    [ObservableProperty]
    private string status = string.Empty;

    public MainViewModel(
        IScannerService scannerService,
        IImageService imageService,
        IPdfService pdfService,
        ISettingsService settingsService,
        IThemeService themeService,
        IFileDialogService fileDialogService,
        ILoggerService logger,
        ScanSettings settings)
    {
        _scannerService = scannerService;
        _imageService = imageService;
        _pdfService = pdfService;
        _settingsService = settingsService;
        _themeService = themeService;
        _fileDialogService = fileDialogService;
        _logger = logger;
        _settings = settings;
    }

    public ObservableCollection<ScannerInfo> Scanners { get; } = new();

    public ObservableCollection<KeyValuePair<ScanSource, string>> Sources { get; } = new();

    public ObservableCollection<int> Resolutions { get; } = new();

    public IReadOnlyList<KeyValuePair<ColorMode, string>> ColorModes { get; } = new KeyValuePair<ColorMode, string>[]
    {
        new(ColorMode.Color, "Colorido"),
        new(ColorMode.Grayscale, "Tons de cinza"),
        new(ColorMode.BlackAndWhite, "Preto e branco")
    };

    public IReadOnlyList<OutputFormat> Formats { get; } = (OutputFormat[])Enum.GetValues(typeof(OutputFormat));

    public IReadOnlyList<KeyValuePair<ThemePreference, string>> ThemePreferences { get; } = new KeyValuePair<ThemePreference, string>[]
    {
        new(ThemePreference.FollowSystem, "Seguir o Windows"),
        new(ThemePreference.Light, "Claro"),
        new(ThemePreference.Dark, "Escuro")
    };

    public ObservableCollection<PageViewModel> Pages { get; } = new();

    /// <summary>
    /// SetProperty with the model and a setter raises PropertyChanged and returns true only when
    /// the value differs, so Keep saves just on real changes.
    /// </summary>
    public ScanSource SelectedSource
    {
        get => _settings.Source;
        set => Keep(SetProperty(_settings.Source, value, _settings, static (s, v) => s.Source = v));
    }

    public int Dpi
    {
        get => _settings.Dpi;
        set => Keep(SetProperty(_settings.Dpi, value, _settings, static (s, v) => s.Dpi = v));
    }

    public ColorMode ColorMode
    {
        get => _settings.ColorMode;
        set => Keep(SetProperty(_settings.ColorMode, value, _settings, static (s, v) => s.ColorMode = v));
    }

    public OutputFormat Format
    {
        get => _settings.Format;
        set => Keep(SetProperty(_settings.Format, value, _settings, static (s, v) => s.Format = v));
    }

    public int JpegQuality
    {
        get => _settings.JpegQuality;
        set => Keep(SetProperty(_settings.JpegQuality, value, _settings, static (s, v) => s.JpegQuality = v));
    }

    public bool ClearAfterSave
    {
        get => _settings.ClearAfterSave;
        set => Keep(SetProperty(_settings.ClearAfterSave, value, _settings, static (s, v) => s.ClearAfterSave = v));
    }

    public ThemePreference ThemePreference
    {
        get => _settings.ThemePreference;
        set
        {
            // An unchanged value means no re-theme and no save.
            if (!SetProperty(_settings.ThemePreference, value, _settings, static (s, v) => s.ThemePreference = v)) return;
            ApplyTheme();
            SaveSettings();
        }
    }

    /// <summary>FollowSystem reads Windows' choice; Light and Dark are taken as chosen.</summary>
    public void ApplyTheme() => _themeService.Apply(ThemePreference switch
    {
        ThemePreference.Light => AppTheme.Light,
        ThemePreference.Dark => AppTheme.Dark,
        _ => _themeService.DetectWindowsTheme()
    });

    [RelayCommand]
    private Task RefreshScannersAsync() => RunAsync("Falha ao procurar scanners", async () =>
    {
        Status = "Procurando scanners...";
        var found = await _scannerService.DiscoverScannersAsync();
        Scanners.Clear();
        foreach (var scanner in found) Scanners.Add(scanner);
        // The saved scanner is reselected by Id when present, otherwise the first one; with none
        // found this is null. Each assignment of a new value runs OnSelectedScannerChanged.
        SelectedScanner = Scanners.FirstOrDefault(s => s.Id == _settings.ScannerId) ?? Scanners.FirstOrDefault();
        Status = found.Count == 0 ? "Nenhum scanner encontrado." : $"{found.Count} scanner(s) encontrado(s).";
    });

    partial void OnSelectedScannerChanged(ScannerInfo? value)
    {
        Sources.Clear();
        Resolutions.Clear();
        // Clearing the list deselects the scanner; the saved one stays until another is chosen.
        if (value is null) return;

        // A source is offered only if the scanner supports it: Adf and AdfDuplex by their own
        // flags, every other key by SupportsFlatbed.
        foreach (var source in SourceLabels.Keys.Where(s => s switch
                 {
                     ScanSource.Adf => value.SupportsAdf,
                     ScanSource.AdfDuplex => value.SupportsAdfDuplex,
                     _ => value.SupportsFlatbed
                 }))
        {
            Sources.Add(new(source, SourceLabels[source]));
        }

        foreach (var resolution in value.SupportedResolutions) Resolutions.Add(resolution);

        // Choosing a scanner makes it the saved one at once.
        _settings.ScannerId = value.Id;
        // A saved source the scanner lacks falls back to the first one offered.
        if (Sources.Count > 0 && Sources.All(s => s.Key != _settings.Source)) _settings.Source = Sources[0].Key;
        // Picks the supported resolution nearest the saved one: saved 250 with 150, 300 and 600
        // gives distances 100, 50 and 350, so 300. On a tie the earlier entry wins, since OrderBy
        // keeps list order: 225 with 150 and 300 gives 150.
        if (Resolutions.Count > 0 && !Resolutions.Contains(_settings.Dpi)) _settings.Dpi = Resolutions.OrderBy(r => Math.Abs(r - _settings.Dpi)).First();
        // The lists were refilled under the same values, so the bound selections are raised again.
        OnPropertyChanged(nameof(SelectedSource));
        OnPropertyChanged(nameof(Dpi));
        SaveSettings();
    }

    [RelayCommand]
    private Task ScanAsync() => RunAsync("Falha na digitalização", async () =>
    {
        if (SelectedScanner is null)
        {
            Status = "Nenhum scanner selecionado.";
            return;
        }

        Status = $"Digitalizando com '{SelectedScanner.Name}'...";
        var page = await _scannerService.ScanAsync(SelectedScanner, _settings);
        // Orders are 1-based and follow the document's count, so after the list is cleared the
        // next scan starts at 1 again.
        page.Order = _document.Pages.Count + 1;
        _document.Pages.Add(page);
        var pageViewModel = new PageViewModel(page);
        Pages.Add(pageViewModel);
        // Selecting the new page lets the edit commands act on it right away.
        SelectedPage = pageViewModel;
        Status = $"Página {page.Order} digitalizada.";
    });

    [RelayCommand]
    private void RotateLeft() => Edit(page =>
    {
        // The pixels are really rotated; the new PNG bytes replace the page image.
        page.ImageData = _imageService.Rotate(page.ImageData, -90);
        // RotationDegrees records the total turn in 0..359: a left turn adds 270, so 0 becomes 270
        // and 90 becomes 0.
        page.RotationDegrees = (page.RotationDegrees + 270) % 360;
    });

    [RelayCommand]
    private void RotateRight() => Edit(page =>
    {
        page.ImageData = _imageService.Rotate(page.ImageData, 90);
        // Same bookkeeping clockwise: 270 plus 90 wraps to 0.
        page.RotationDegrees = (page.RotationDegrees + 90) % 360;
    });

    [RelayCommand]
    private void Mirror() => Edit(page =>
    {
        page.ImageData = _imageService.Mirror(page.ImageData);
        // Each mirror toggles the flag, so two mirrors bring it back to false.
        page.IsMirrored = !page.IsMirrored;
    });

    /// <summary>
    /// Only the pixels change; RotationDegrees and IsMirrored stay as they were. A rectangle
    /// outside the image makes the image service throw, which Edit shows as a status message.
    /// </summary>
    [RelayCommand]
    private void Crop() => Edit(page => page.ImageData = _imageService.Crop(page.ImageData, CropX, CropY, CropWidth, CropHeight));

    [RelayCommand]
    private Task SaveAsync() => RunAsync("Falha ao salvar o documento", async () =>
    {
        if (_document.Pages.Count == 0)
        {
            Status = "Nenhuma página para salvar.";
            return;
        }

        // A null path means the dialog was cancelled: nothing is written and the settings stay as
        // they were.
        var path = _fileDialogService.PromptSaveFile(Format, _settings.OutputFolder);
        if (path is null) return;

        Status = "Salvando...";
        // Both PDF formats go to the PDF service, which gets all pages at once; the flag asks it
        // for the searchable kind.
        if (Format is OutputFormat.Pdf or OutputFormat.SearchablePdf)
        {
            await _pdfService.SavePdfAsync(_document, path, Format == OutputFormat.SearchablePdf);
        }
        else
        {
            // One file per page, numbered when there are several.
            var pages = _document.Pages.OrderBy(p => p.Order).ToList();
            for (var i = 0; i < pages.Count; i++)
            {
                // With scan.png chosen and three pages, the files are scan_1.png, scan_2.png and
                // scan_3.png in the same folder; a single page is written to the chosen path
                // itself.
                var target = pages.Count == 1
                    ? path
                    : Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)}_{i + 1}{Path.GetExtension(path)}");
                await _imageService.SaveAsync(pages[i], target, Format, JpegQuality);
            }
        }

        // The folder of the chosen file becomes the dialog's starting folder next time.
        _settings.OutputFolder = Path.GetDirectoryName(path)!;
        await _settingsService.SaveAsync(_settings);
        if (ClearAfterSave)
        {
            // Both lists are cleared together so the view and the document keep matching.
            _document.Pages.Clear();
            Pages.Clear();
        }

        Status = $"Documento salvo em {path}.";
    });

    /// <summary>
    /// Applies a change to the selected page's model, then refreshes its wrapper so the view picks
    /// up the new image and state; any exception becomes a status message and a log warning.
    /// </summary>
    private void Edit(Action<ScanPage> change)
    {
        if (SelectedPage is null)
        {
            Status = "Selecione uma página.";
            return;
        }

        try
        {
            change(SelectedPage.Page);
            SelectedPage.Refresh();
        }
        catch (Exception ex)
        {
            Fail("Falha ao editar a página", ex);
        }
    }

    private void Keep(bool changed)
    {
        if (changed) SaveSettings();
    }

    /// <summary>
    /// Callers go on at once without waiting; a failed save shows only in Status and the log.
    /// </summary>
    private async void SaveSettings() => await RunAsync("Falha ao salvar as configurações", () => _settingsService.SaveAsync(_settings));

    /// <summary>
    /// Every exception from the action is caught here, so the commands built on it never fault.
    /// </summary>
    private async Task RunAsync(string failure, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Fail(failure, ex);
        }
    }

    private void Fail(string failure, Exception ex)
    {
        Status = $"{failure}: {ex.Message}";
        // The exception itself is passed as the argument, so the log line gets its full ToString
        // text, not just the message.
        _logger.Warn("{0}: {1}", failure, ex);
    }
}
