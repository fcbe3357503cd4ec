using System.Windows;
using LanmeMex.App.Helpers;
using LanmeMex.App.ViewModels;
using LanmeMex.Application.Services;
using LanmeMex.Domain.Models;
using LanmeMex.Infrastructure;
using LanmeMex.Infrastructure.Twain;
using LanmeMex.Infrastructure.Wia;

namespace LanmeMex.App;

/// <summary>
/// Creates the services, loads the settings, applies the theme and opens the main window; the
/// settings are saved again at exit, with the window state.
/// </summary>
public partial class App : System.Windows.Application
{
    private SettingsService? _settingsService;
    private ScanSettings? _settings;
    private MainWindow? _window;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var logger = new FileLoggerService();
        var scannerService = new ScanOrchestrator(new WiaScannerService(logger), new TwainScannerService(logger), logger);
        var imageService = new ImageService();
        var ocrService = new OcrService();
        var pdfService = new PdfService(ocrService);
        _settingsService = new SettingsService(SettingsService.DefaultFilePath);
        var themeService = new WindowsThemeService();
        var fileDialogService = new WpfFileDialogService();
        _settings = _settingsService.Load();

        var viewModel = new MainViewModel(scannerService, imageService, pdfService, _settingsService, themeService, fileDialogService, logger, _settings);
        viewModel.ApplyTheme();

        _window = new MainWindow
        {
            DataContext = viewModel,
            WindowState = _settings.WindowMaximized ? WindowState.Maximized : WindowState.Normal
        };
        // The window opens after Apply, so it needs its own call for the title bar.
        DarkTitleBarHelper.Apply(_window);
        _window.Show();
        viewModel.RefreshScannersCommand.Execute(null);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_settingsService is not null && _settings is not null && _window is not null)
        {
            _settings.WindowMaximized = _window.WindowState == WindowState.Maximized;
            _settingsService.SaveAsync(_settings).GetAwaiter().GetResult();
        }

        base.OnExit(e);
    }
}
