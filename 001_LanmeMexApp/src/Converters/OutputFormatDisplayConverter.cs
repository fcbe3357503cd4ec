using System.Globalization;
using System.Windows.Data;
using LanmeMex.Domain.Enums;

namespace LanmeMex.App.Converters;

/// <summary>
/// Maps <see cref="OutputFormat"/> to its short user-facing label so radio
/// buttons can show "PDF pesquisável" instead of the raw enum member name.
/// </summary>
public sealed class OutputFormatDisplayConverter : IValueConverter
{
    /// <summary>
    /// Non-enum values show their ToString and null shows an empty string, so the target never
    /// receives null.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is OutputFormat f
            ? f switch
            {
                OutputFormat.Png    => "PNG",
                OutputFormat.Jpeg   => "JPEG",
                OutputFormat.Pdf    => "PDF",
                OutputFormat.SearchablePdf => "PDF pesquisável",
                OutputFormat.Tiff   => "TIFF",
                _                   => f.ToString(),
            }
            : value?.ToString() ?? string.Empty;

    /// <summary>
    /// One-way only: a TwoWay binding that writes back through this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
