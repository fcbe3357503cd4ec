using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeMex.Domain.Models;

namespace LanmeMex.App.ViewModels;

/// <summary>
/// Wraps a <see cref="ScanPage"/> and exposes a WPF-ready preview image so the thumbnail
/// panel can bind directly without re-decoding the image bytes on every layout pass.
/// </summary>
public partial class PageViewModel : ObservableObject
{
    [ObservableProperty]
    private BitmapImage preview;

    public ScanPage Page { get; }

    public PageViewModel(ScanPage page)
    {
        Page = page;
        preview = BuildBitmap(page.ImageData);
    }

    public void Refresh() => Preview = BuildBitmap(Page.ImageData);

    private static BitmapImage BuildBitmap(byte[] data)
    {
        using var ms = new System.IO.MemoryStream(data);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes everything during EndInit, which is required because the using disposes
        // the stream as soon as this method returns.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        // Frozen so the bitmap can be read from threads other than the one that built it.
        bmp.Freeze();
        return bmp;
    }
}
