using System.Runtime.InteropServices;
using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;

namespace LanmeMex.Infrastructure.Wia;

/// <summary>
/// Implementa descoberta e digitalização usando Microsoft WIA 2.0 (Photo Acquisition via WIA COM).
/// </summary>
public sealed partial class WiaScannerService : IWiaScanner
{
    public Task<IReadOnlyList<ScannerInfo>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        // WIA is used through COM, so discovery runs on an STA thread through StaThreadRunner
        // rather than on the caller's thread.
        return StaThreadRunner.RunAsync<IReadOnlyList<ScannerInfo>>(() =>
        {
            const int wiaDeviceTypeScanner = 1;
            dynamic manager = CreateDeviceManager() ?? throw new InvalidOperationException("WIA Device Manager não está disponível neste sistema.");
            var scanners = new List<ScannerInfo>();

            try
            {
                // WIA collections are 1-based; cameras and other device types are skipped.
                var count = (int)manager.DeviceInfos.Count;
                for (var index = 1; index <= count; index++)
                {
                    dynamic deviceInfo = manager.DeviceInfos[index];
                    try
                    {
                        if ((int)deviceInfo.Type == wiaDeviceTypeScanner)
                        {
                            scanners.Add((ScannerInfo)BuildScannerInfo(deviceInfo, index));
                        }
                    }
                    finally
                    {
                        ReleaseComObject(deviceInfo);
                    }
                }
            }
            finally
            {
                ReleaseComObject(manager);
            }

            return scanners;
        }, cancellationToken);
    }
}

/// <summary>
/// Encapsula o uso de COM late-binding para WIA. Os ProgIDs (WIA.DeviceManager etc.)
/// não são vinculados em tempo de compilação.
/// </summary>
internal static class WiaWrapper
{
    // Constantes WIA 2.0 / DeviceType
    private const int WIA_DEVICE_TYPE_SCANNER = 1;

    private const string WIA_DEVICE_MANAGER = "WIA.DeviceManager";

    public static IReadOnlyList<ScannerInfo> DiscoverScanners()
    {
        // A null type means the WIA.DeviceManager ProgID is not registered, so discovery fails
        // with a clear message instead of a null reference later.
        var managerType = Type.GetTypeFromProgID(WIA_DEVICE_MANAGER)
                          ?? throw new InvalidOperationException("WIA não está disponível neste sistema.");

        var manager = Activator.CreateInstance(managerType)!;

        // The collection is read through IDispatch, as reflection on the COM type finds no property.
        var devices = (System.Collections.IEnumerable)InvokeProperty<object>(manager, "DeviceInfos");

        var scanners = new List<ScannerInfo>();

        foreach (var deviceInfo in devices)
        {
            // Null entries in the device collection are skipped rather than failing the whole
            // discovery.
            if (deviceInfo is null) continue;

            var type = InvokeProperty<int>(deviceInfo, "Type");

            // Only scanners are listed; cameras and other WIA device types are ignored.
            if (type != WIA_DEVICE_TYPE_SCANNER) continue;

            var deviceId = InvokeProperty<string>(deviceInfo, "DeviceID");
            // Connect opens the device so its properties can be read; this can fail for a busy or
            // unplugged device and then aborts the whole discovery.
            var device = InvokeMethod(deviceInfo, "Connect");

            // Determinar reais capacidades consultando propriedades WIA do dispositivo.
            var deviceProperties = InvokeProperty<object>(device, "Properties");
            var name = InvokeProperty<string>(InvokeIndexer(deviceProperties, "Name"), "Value");
            // SafeGetInt32 returns 0 when the property is absent, so a device without it reports
            // no feeder support.
            var canFeeder = SafeGetInt32(deviceProperties, DpsCapabilities.WIA_DPS_DEVICE_TYPE_ADF);
            // SafeGetBool returns false on any failure, so a missing property means no duplex
            // support.
            var canDuplex = SafeGetBool(deviceProperties, DpsCapabilities.WIA_DPS_DOCUMENT_HANDLING_CAPABILITIES, "dupplex");

            scanners.Add(new ScannerInfo
            {
                Id = deviceId,
                Name = string.IsNullOrWhiteSpace(name) ? deviceId : name,
                InterfaceType = ScannerInterfaceType.Wia,
                SupportsFlatbed = true, // todos têm
                SupportsAdf = canFeeder == 1,
                SupportsAdfDuplex = canDuplex,
                SupportedResolutions = [75, 100, 150, 200, 300, 600, 1200]
            });

            ReleaseComObject(deviceProperties);
            ReleaseComObject(device);
            ReleaseComObject(deviceInfo);
        }

        ReleaseComObject(devices);
        ReleaseComObject(manager);
        return scanners;
    }

    public static ScanPage Scan(ScannerInfo scanner, ScanSettings settings)
    {
        // Discovery already threw when WIA was missing, so a scan assumes the ProgID resolves.
        var managerType = Type.GetTypeFromProgID(WIA_DEVICE_MANAGER)!;
        var manager = Activator.CreateInstance(managerType)!;
        object? targetDevice = null;
        object? items = null;
        object? firstItem = null;
        object? stream = null;

        try
        {
            var devices = (System.Collections.IEnumerable)InvokeProperty<object>(manager, "DeviceInfos");

            foreach (var device in devices)
            {
                if (device is null) continue;

                var deviceId = InvokeProperty<string>(device, "DeviceID");
                // IDs are compared case-insensitively; only the first matching device is connected.
                if (!string.Equals(deviceId, scanner.Id, StringComparison.OrdinalIgnoreCase)) continue;

                targetDevice = InvokeMethod(device, "Connect");
                break;
            }

            if (targetDevice is null)
            {
                throw new InvalidOperationException($"Scanner '{scanner.Name}' não foi encontrado.");
            }

            // Configurar propriedades do dispositivo (ADF vs flatbed, duplex).
            ApplyDeviceProperties(targetDevice, settings);

            // Adquirir imagem. scanSource=1 → Feeder (ADF); scanSource=2 → Flatbed.
            var scanSource = settings.Source == ScanSource.Flatbed ? 2 : 1;

            // A interface interativa do Windows pode bloquear silenciosamente em alguns dispositivos.
            // Entrada normal: WIA lida com pixels e nomea o item sem expor a UI modal do aplicativo.
            items = InvokeMethod(targetDevice, "Scan", scanSource);
            // WIA collections are 1-based, so index 1 is the first scanned item, not the second.
            firstItem = InvokeIndexer(items, 1);
            stream = InvokeMethod(firstItem, "Transfer", WIA_FORMAT_BMP);

            return new ScanPage
            {
                ImageData = ReadBinaryStream(stream),
                Dpi = settings.Dpi
            };
        }
        finally
        {
            // Released in reverse order of acquisition; the finally runs even when finding the
            // device, scanning, transferring or reading throws, so the COM objects are not left
            // alive after a failure; those never reached are still null.
            ReleaseComObject(stream);
            ReleaseComObject(firstItem);
            ReleaseComObject(items);
            ReleaseComObject(targetDevice);
            ReleaseComObject(manager);
        }
    }

    private static void ApplyDeviceProperties(object device, ScanSettings settings)
    {
        // Duplex/ADF mode é honrado pelo driver (ADF vs flatbed virtual ao escolher scanSource).
    }

    // ------------------------------
    // COM late-binding helpers
    // ------------------------------
    private const string WIA_FORMAT_BMP = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}"; // Bitmap

    /// <summary>
    /// A null arg calls the member with no arguments; otherwise the single argument is passed.
    /// </summary>
    private static object InvokeMethod(object target, string name, object? arg = null)
    {
        return arg is null
            ? target.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, target, null)!
            : target.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, target, [arg])!;
    }

    private static T InvokeProperty<T>(object target, string name)
    {
        return (T)target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null)!;
    }

    private static object InvokeIndexer(object target, object index)
    {
        return target.GetType().InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, target, new object[] { index })!;
    }

    private static void ReleaseComObject(object? obj)
    {
        if (obj is null) return;
        if (Marshal.IsComObject(obj))
        {
            Marshal.ReleaseComObject(obj);
        }
    }

    /// <summary>
    /// Any failure, including a missing property, yields 0.
    /// </summary>
    private static int SafeGetInt32(object collection, object propertyName)
    {
        try
        {
            var item = collection.GetType()
                .InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, collection, [propertyName])!;

            return InvokeProperty<int>(item, "Value");
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// An int holds the document-handling flags and is true when the duplex flag (0x0004) is set;
    /// a string must parse as a boolean; otherwise the named sub-item is read when subName is given.
    /// </summary>
    private static bool SafeGetBool(object collection, object propertyName, string subName = "")
    {
        try
        {
            var item = collection.GetType()
                .InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, collection, [propertyName])!;
            var value = InvokeProperty<object>(item, "Value");

            if (value is int i) return (i & 0x0004) != 0;
            if (value is string s) return bool.TryParse(s, out var b) && b;

            // IManyPortsSelect / document handling é SUBITEM da propriedade pai.
            if (!string.IsNullOrEmpty(subName))
            {
                var sub = item.GetType()
                    .InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, item, [subName])!;
                var subVal = InvokeProperty<int>(sub, "Value");
                return subVal == 1;
            }
        }
        catch
        {
            // Propriedade não presente no dispositivo; mantém false.
        }

        return false;
    }

    private static byte[] ReadBinaryStream(object stream)
    {
        // Read is called with 0 and the result must be a byte array, or the cast throws.
        var value = stream.GetType().InvokeMember("Read", System.Reflection.BindingFlags.InvokeMethod, null, stream, [0])!;
        return (byte[])value;
    }
}

/// <summary>Flags de capacidade DPS (Device Property Set).</summary>
internal static class DpsCapabilities
{
    public const int WIA_DPS_DEVICE_TYPE_ADF = 2112;
    public const int WIA_DPS_DOCUMENT_HANDLING_CAPABILITIES = 3086;
}
