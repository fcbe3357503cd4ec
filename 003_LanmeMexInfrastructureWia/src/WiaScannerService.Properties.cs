using LanmeMex.Application.Interfaces;
using System.Runtime.InteropServices;

namespace LanmeMex.Infrastructure.Wia;

public sealed partial class WiaScannerService : IWiaScanner
{
    // Alguns drivers WIA rejeitam propriedades com LPARAM "errado" e devolvem E_INVALIDARG;
    // nesses casos preferimos seguir com o padrão do driver em vez de falhar o scan.
    private static void TrySetPropertyQuiet(dynamic properties, string name, object value)
    {
        // Every exception is swallowed without logging; use TrySetProperty when the rejection
        // should be visible.
        try { SetProperty(properties, name, value); } catch { }
    }

    private void TrySetProperty(dynamic properties, string name, object value)
    {
        try
        {
            SetProperty(properties, name, value);
        }
        catch (Exception ex)
        {
            _logger.Warn("Propriedade '{0}' não aceita pelo scanner (usando padrão do driver): {1}", name, ex.Message);
        }
    }

    // Nomes AMIGÁVEIS dos dispositivos WIA. O nome útil pode vir em "Name", em "Description"
    // ou no atributo de integração "VendorDescription"(7); priorizamos esses, na ordem abaixo.
    private string ResolveFriendlyName(dynamic properties, int index)
    {
        // All four reads run before any is chosen, so every failing key gets logged; the array
        // order is the priority order.
        var candidates = new object?[]
        {
            TryGetPropertyLogged(properties, "Name", index),
            TryGetPropertyLogged(properties, 7, index),   // VendorDescription
            TryGetPropertyLogged(properties, "Description", index),
            TryGetPropertyLogged(properties, 4, index)    // Description
        };

        // Nulls and non-string values are dropped by OfType, blank names are skipped, and the
        // result is null when no candidate has text.
        return candidates.OfType<string>().FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
    }

    // Lê uma propriedade registrando (sem propagar) qualquer erro — alguns drivers WIA
    // recusam chaves com LPARAM "errado" (E_INVALIDARG) e isso não pode quebrar a listagem.
    private object? TryGetPropertyLogged(dynamic properties, object key, int index)
    {
        try
        {
            // The key may be a name or a numeric property ID, since the indexer receives it as an
            // object.
            dynamic property = properties[key];
            return property.Value;
        }
        catch (Exception ex)
        {
            _logger.Warn("Dispositivo WIA #{0}: propriedade '{1}' indisponível ({2}).", index, key, ex.Message);
            return null;
        }
    }

    private static object? TryGetProperty(dynamic properties, string name)
    {
        try
        {
            dynamic property = properties[name];
            return property.Value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static int TryGetIntProperty(dynamic properties, string name)
    {
        var value = (object?)TryGetProperty(properties, name);
        // A missing or unreadable property yields 0, but a value that can't convert to Int32 still
        // throws here.
        return value is null ? 0 : Convert.ToInt32(value);
    }

    // Define o valor de uma propriedade WIA existente numa coleção (Item/Properties).
    private static void SetProperty(dynamic properties, string name, object value)
    {
        // The property must already exist in the collection; otherwise the indexer throws, and the
        // Try wrappers absorb that.
        dynamic property = properties[name];
        property.Value = value;
    }

    private static void ReleaseComObject(object? comObject)
    {
        // Null and managed objects are ignored, so callers may pass anything.
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.ReleaseComObject(comObject);
        }
    }
}
