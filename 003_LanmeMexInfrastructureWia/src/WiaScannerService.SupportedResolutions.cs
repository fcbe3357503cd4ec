using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Enums;

namespace LanmeMex.Infrastructure.Wia;

/// <summary>
/// Implementação de <see cref="IWiaScanner"/> sobre a Windows Image Acquisition
/// (via COM late-binding).
/// </summary>
public sealed partial class WiaScannerService : IWiaScanner
{
    
    private IReadOnlyList<int> GetSupportedResolutions(dynamic item)
    {
        try
        {
            dynamic prop = item.Properties["Horizontal Resolution"];
            int subType = Convert.ToInt32(prop.SubType);

            // FreeList: Valores enumerados direto do hardware
            if (subType == (int)WiaSubType.List)
            {
                dynamic list = prop.SubTypeValues;
                int count = Convert.ToInt32(list.Count);
                var resolutions = new List<int>(count);
                for (int i = 1; i <= count; i++) // WIA Listas são 1-indexed
                {
                    resolutions.Add(Convert.ToInt32(list[i]));
                }
                return resolutions;
            }
            // Range: O limite do hardware é passado em máximos, mínimos e steps
            else if (subType == (int)WiaSubType.Range)
            {
                int min = Convert.ToInt32(prop.SubTypeMin);
                int max = Convert.ToInt32(prop.SubTypeMax);
                int step = Convert.ToInt32(prop.SubTypeStep);

                // A zero or negative step would never advance the loop below, so it returns an
                // empty list instead, as do a non-positive minimum and inverted bounds.
                if (step <= 0 || min <= 0 || min > max) return Array.Empty<int>();

                var resolutions = new List<int>();
                // For example, min 75, max 300 and step 75 give 75, 150, 225 and 300. Max is left
                // out when the step jumps past it.
                for (int current = min; current <= max; current += step)
                {
                    resolutions.Add(current);
                }
                return resolutions;
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("Não foi possível consultar as resoluções suportadas: {0}", ex.Message);
        }
        
        // Any other subtype, or a failure, ends here, so callers get an empty list rather than
        // null.
        return Array.Empty<int>();
    }
}
