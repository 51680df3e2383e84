using System.Collections;
using System.Runtime.Versioning;

namespace Kompas.Mcp.Core.Interop;

/// <summary>Находит грань детали по точке.</summary>
[SupportedOSPlatform("windows")]
internal static class FaceLookup
{
    /// <summary>Опрос по точке возвращает либо саму грань, либо набор объектов; из набора берётся первый
    /// объект IFace. Отвергнутые элементы и сам набор освобождаются.</summary>
    internal static KompasAPI7.IFace? At(KompasAPI7.IPart7 part, double x, double y, double z)
    {
        var raw = part.FindObjectsByPoint(x, y, z, true);

        // The face is returned as is, and the caller now owns this reference.
        if (raw is KompasAPI7.IFace direct) return direct;

        if (raw is not IEnumerable enumerable)
        {
            ComHelper.Release(raw);
            return null;
        }

        KompasAPI7.IFace? chosen = null;
        foreach (var item in enumerable)
        {
            // Only the first IFace is kept. Every other item, including later faces, is released
            // here.
            if (chosen is null && item is KompasAPI7.IFace face) chosen = face; else ComHelper.Release(item);
        }
        ComHelper.Release(raw);
        return chosen;
    }
}
