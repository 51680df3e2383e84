using Kompas.Mcp.Core.Modeling;

namespace Kompas.Mcp.Core.Editing;

/// <summary>Результат удаления грани.</summary>
/// <param name="Faces">Удалено граней.</param>
/// <param name="RequestedSaveBody">Просили ли сохранить тело.</param>
/// <param name="SaveBody">
/// Выставленный сервером <c>SaveBody</c>&#x20;— <em>не</em> «было ли», а
/// «выставилось ли»: <c>null</c>&#x20;означает, что результат не прочитали.
/// </param>
public sealed record FaceRemoveResult(int Faces, bool RequestedSaveBody, bool? SaveBody)
{
    /// <summary>Прочитанный <c>SaveBody</c> не совпал с запросом.
    /// <c>true</c> и тогда, когда значение не прочитано.</summary>
    public bool SaveBodyMismatch =>
        SaveBody != RequestedSaveBody;

    /// <summary>Фактический режим сохранения тела&#x20;— прочитанный, а при
    /// нечитаемом значении запрошенный.</summary>
    public bool EffectiveSaveBody => SaveBody ?? RequestedSaveBody;
}

/// <summary>
/// Какую грань детали нужно сдвинуть.
/// </summary>
public abstract record FaceReplaceTarget
{
    /// <summary>Грань по точке на ней.</summary>
    /// <param name="Point">Точка на грани.</param>
    public sealed record Face(Point3d Point) : FaceReplaceTarget;

    /// <summary>Грань по её номеру.</summary>
    /// <param name="Index">Номер грани.</param>
    public sealed record FaceIndex(int Index) : FaceReplaceTarget;

    /// <summary>Базовая плоскость.</summary>
    /// <param name="Which">Какая из плоскостей.</param>
    public sealed record Plane(BasePlane Which) : FaceReplaceTarget;

    /// <summary>Человекочитаемое описание для ответа операции.</summary>
    public string Describe() => this switch
    {
        Face(var p) => $"грань в точке ({p.X}; {p.Y}; {p.Z})",
        FaceIndex(var i) => $"грань [{i}]",
        Plane(var p) => $"плоскость {p}",
        _ => "цель",
    };
}

/// <summary>Результат переноса грани детали.</summary>
/// <param name="Faces">Перенесено граней.</param>
/// <param name="Target">Куда перенесли&#x20;— словами.</param>
/// <param name="Offset">На сколько сместили грань.</param>
/// <param name="HasOtherSolution">Есть ли другое решение. Предупреждение, а не отказ.</param>
/// <param name="Axis">По какой оси считали смещение.</param>
/// <param name="FacePositionBefore">Где грань была до операции на оси
/// <see cref="Axis"/>, со знаком.</param>
/// <param name="TargetPosition">Куда целили, со знаком, на той же оси.</param>
public sealed record FaceReplaceResult(int Faces, string Target, double Offset, bool HasOtherSolution,
    CoordinateAxis? Axis = null, double? FacePositionBefore = null, double? TargetPosition = null);

/// <summary>Результат изменения размера грани.</summary>
/// <param name="Faces">Сколько граней участвовало в операции.</param>
/// <param name="Kind">Какой размер изменили&#x20;— для ответа и человека.</param>
/// <param name="Size">Новый размер.</param>
/// <param name="PreviousSize">Прежний размер, если известен.</param>
public sealed record FaceResizeResult(int Faces, string Kind, double Size, double? PreviousSize = null);
