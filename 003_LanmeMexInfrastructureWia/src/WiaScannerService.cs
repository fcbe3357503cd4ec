/*
 * Scans one page from a WIA scanner and returns its image bytes with the DPI that configuration
 * reported. It creates the WIA device manager from its ProgID, finds the device whose ID matches
 * the scanner, connects, applies the source and item settings, then transfers the first item in
 * the requested format. Every COM object it obtains is released in the finally block, including
 * when a step throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;

namespace LanmeMex.Infrastructure.Wia;

public sealed partial class WiaScannerService : IWiaScanner
{
    // Width and height, in pixels, of the small scan window used when a resolution is retried.
    private const int MinimumExtentPixels = 100;

    private readonly ILoggerService _logger;

    public WiaScannerService(ILoggerService logger)
    {
        _logger = logger;
    }

    public Task<ScanPage> ScanAsync(ScannerInfo scanner, ScanSettings settings, CancellationToken cancellationToken = default)
    {
        return StaThreadRunner.RunAsync(() =>
        {
            dynamic manager = CreateDeviceManager() ?? throw new InvalidOperationException("WIA Device Manager não está disponível neste sistema.");
            dynamic? deviceInfo = null;
            dynamic? device = null;
            dynamic? item = null;
            dynamic? image = null;

            try
            {
                deviceInfo = FindDeviceInfoById(manager, scanner.Id) ?? throw new InvalidOperationException($"Scanner '{scanner.Name}' não foi encontrado.");
                device = deviceInfo.Connect();
                TryConfigureSource(device, settings.Source);

                // WIA collections are 1-based, so index 1 is the first item.
                item = device.Items[1];
                var configuredDpi = TryConfigureItem(item, device, settings);

                const string wiaFormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";
                image = item.Transfer(wiaFormatBmp);

                return new ScanPage
                {
                    ImageData = (byte[])image.FileData.BinaryData,
                    Dpi = configuredDpi
                };
            }
            finally
            {
                // Objects are released in reverse order of acquisition; those never reached are
                // still null here.
                ReleaseComObject(image);
                ReleaseComObject(item);
                ReleaseComObject(device);
                ReleaseComObject(deviceInfo);
                ReleaseComObject(manager);
            }
        }, cancellationToken);
    }

    private static object? CreateDeviceManager()
    {
        // An unregistered ProgID yields null, which ScanAsync turns into an
        // InvalidOperationException.
        return Type.GetTypeFromProgID("WIA.DeviceManager") is { } managerType
            ? Activator.CreateInstance(managerType)
            : null;
    }

    private static dynamic? FindDeviceInfoById(dynamic manager, string deviceId)
    {
        var count = (int)manager.DeviceInfos.Count;
        // Counts from 1 to Count inclusive because DeviceInfos is 1-based.
        for (var index = 1; index <= count; index++)
        {
            var candidate = manager.DeviceInfos[index];
            if ((string)candidate.DeviceID == deviceId)
            {
                return candidate;
            }

            // Non-matching entries are released at once, so only a returned match stays
            // referenced, and the caller releases it.
            ReleaseComObject(candidate);
        }

        return null;
    }
}
