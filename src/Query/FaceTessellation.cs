using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Kompas6API5;

namespace Kompas.Mcp.Core.Query;

/// <summary>Чтение триангуляции ksTessellation: GetFacetPoints вызывается поздним связыванием с out-параметрами Points и Indexes.</summary>
[SupportedOSPlatform("windows")]
internal static class FaceTessellation
{
    // True при успехе; false — вызов бросил COMException, GetFacetPoints вернул false или массивы не получены.
    internal static bool TryReadPoints(ksTessellation tess, out double[] points, out int[] indexes)
    {
        points = [];
        indexes = [];
        // InvokeMember writes the out values back into this array, so it must be the same instance
        // read below.
        object?[] args = [null, null];
        // Without byref modifiers the COM call does not return the out arrays.
        var modifiers = new ParameterModifier(2);
        modifiers[0] = true; // Points — out-параметр
        modifiers[1] = true; // Indexes — то же
        object? result;
        try { result = tess.GetType().InvokeMember("GetFacetPoints", BindingFlags.InvokeMethod, null, tess, args, [modifiers], null, null); }
        catch (TargetInvocationException exception) when (exception.InnerException is COMException) { return false; }
        catch (COMException) { return false; }
        // Only an explicit false is a failure; a non-bool result still proceeds to the array
        // check.
        if (result is bool ok && !ok) return false;
        // The out values must be exactly double[] and int[]; any other type counts as failure.
        if (args[0] is not double[] readPoints || args[1] is not int[] readIndexes) return false;
        points = readPoints;
        indexes = readIndexes;
        return true;
    }
}
