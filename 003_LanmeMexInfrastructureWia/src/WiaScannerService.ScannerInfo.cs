/*
 * Builds a scanner description from WIA device info: the document-handling capability bits decide
 * flatbed, feeder and duplex support, and a short connection to the device's first item probes
 * resolutions. A failed probe is logged and yields an empty list, and both COM objects go to
 * ReleaseComObject either way.
 */
using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;

namespace LanmeMex.Infrastructure.Wia;

/// <summary>
/// Implementação de <see cref="IWiaScanner"/> via WIA.
/// </summary>
public sealed partial class WiaScannerService : IWiaScanner
{
    private ScannerInfo BuildScannerInfo(dynamic deviceInfo, int index)
    {
        var id   = (string)deviceInfo.DeviceID;
        // Falls back to the device ID when no friendly name is resolved.
        string name = ResolveFriendlyName(deviceInfo.Properties, index) ?? id;
        int doc  = TryGetIntProperty(deviceInfo.Properties, "Document Handling Capabilities");
        bool hasAdf    = (doc & 0x0001) != 0;
        bool hasDuplex = (doc & 0x0004) != 0;
        // For example, doc = 0x0005 means feeder and duplex without flatbed, while doc = 0 is
        // taken as flatbed only.
        bool hasFlatbed = doc == 0 || (doc & 0x0002) != 0;
        IReadOnlyList<int> resolutions = ProbeSupportedResolutions(deviceInfo, name);
        return new ScannerInfo
        {
            Id                   = id,
            Name                 = name,
            InterfaceType        = ScannerInterfaceType.Wia,
            SupportsFlatbed      = hasFlatbed,
            SupportsAdf          = hasAdf,
            SupportsAdfDuplex    = hasDuplex,
            SupportedResolutions = resolutions
        };
    }

    private IReadOnlyList<int> ProbeSupportedResolutions(dynamic deviceInfo, string name)
    {
        dynamic? device = null;
        dynamic? item   = null;
        try
        {
            device = deviceInfo.Connect();
            // WIA automation collections are 1-based, so this is the first item.
            item   = device.Items[1];
            IReadOnlyList<int> rawList = GetSupportedResolutions(item);
            if (rawList.Count > 0)
            {
                _logger.Info("Scanner '{0}' suporta as resoluções: {1}", name, string.Join(", ", rawList));
            }

            return rawList;
        }
        catch (Exception ex)
        {
            _logger.Warn("Não foi possível consultar as resoluções de '{0}': {1}", name, ex.Message);
            // Callers get an empty list instead of an exception.
            return Array.Empty<int>();
        }
        finally
        {
            ReleaseComObject(item);
            ReleaseComObject(device);
        }
    }

    private static void TryConfigureSource(dynamic device, ScanSource source)
    {
        try
        {
            int capabilities = TryGetIntProperty(device.Properties, "Document Handling Capabilities");

            // With no reported capabilities, the select property is not written and the device
            // keeps its current source.
            if (capabilities == 0) return;

            // The duplex value 0x5 combines the feeder bit 0x1 with the duplex bit 0x4, the same
            // bits BuildScannerInfo reads. Any other source, flatbed included, selects 0x2.
            int docHandlingSelect = source switch
            {
                ScanSource.Adf       => 0x00000001,
                ScanSource.AdfDuplex => 0x00000005,
                _                    => 0x00000002
            };

            SetProperty(device.Properties, "Document Handling Select", docHandlingSelect);
        }
        catch
        {
        }
    }
}
