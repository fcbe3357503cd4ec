/*
 * Reads the current user's light or dark app preference from the registry and switches the
 * application's merged theme dictionary to match, then carries the same choice over to native
 * title bars. Detection falls back to Light whenever the value is absent, not an int, or reading
 * throws.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;

namespace LanmeMex.App.Helpers;

public enum AppTheme { Light, Dark }

public interface IThemeService
{
    /// <summary>Reads the OS preference from HKCU and returns the matching theme.</summary>
    AppTheme DetectWindowsTheme();

    /// <summary>Swaps the active <see cref="ResourceDictionary"/> for the requested theme.</summary>
    void Apply(AppTheme theme);
}

public sealed class WindowsThemeService : IThemeService
{
    private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string RegistryValueName = "AppsUseLightTheme";

    public AppTheme DetectWindowsTheme()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            object? raw = key?.GetValue(RegistryValueName);
            // Only a stored int 0 means dark; 1, a missing key or value, or a non-int value all
            // give Light.
            return raw is int v && v == 0 ? AppTheme.Dark : AppTheme.Light;
        }
        catch
        {
            return AppTheme.Light;
        }
    }

    public void Apply(AppTheme theme)
    {
        Uri source = theme == AppTheme.Dark
            ? new Uri("Themes/Dark.xaml", UriKind.Relative)
            : new Uri("Themes/Light.xaml", UriKind.Relative);

        Collection<ResourceDictionary> merged = System.Windows.Application.Current.Resources.MergedDictionaries;
        // Matching on the file-name suffix finds whichever theme is loaded, so the new dictionary
        // replaces it instead of stacking on top; only the first match is removed.
        ResourceDictionary? existing = merged.FirstOrDefault(static d =>
            d.Source is not null && (d.Source.OriginalString.EndsWith("Light.xaml") || d.Source.OriginalString.EndsWith("Dark.xaml")));
        if (existing is not null) merged.Remove(existing);
        merged.Add(new ResourceDictionary { Source = source });

        // Reapply native dark title bar so min/max/close icons match the
        // theme.
        DarkTitleBarHelper.UseDark = theme == AppTheme.Dark;
        // UseDark must be set before this call because Apply reads it for every window.
        DarkTitleBarHelper.ApplyToAllOpenWindows();
    }
}
