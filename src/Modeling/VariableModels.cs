using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>Входные данные переменной модели.</summary>
public sealed class VariableInput
{
    /// <summary>Имя переменной.</summary>
    [JsonPropertyName("name")]
    [Description("Имя переменной")]
    public string Name { get; set; } = "";

    /// <summary>Выражение: число («30») или формула со ссылками на переменные, десятичная точка.</summary>
    [JsonPropertyName("expression")]
    [Description("Выражение: число («30») или формула со ссылками на другие переменные («width*2+5»); десятичный разделитель — точка")]
    public string Expression { get; set; } = "";

    /// <summary>Комментарий к переменной, необязательный.</summary>
    [JsonPropertyName("note")]
    [Description("Комментарий к переменной (необязательно)")]
    public string? Note { get; set; }

    /// <summary>Переменная внешняя — управляема из сборки, под вычистку не попадает;
    /// <see langword="null"/> — признак не трогается.</summary>
    [JsonPropertyName("external")]
    [Description("Внешняя переменная — управляема из сборки, под вычистку не попадает. Не задан — признак не трогается")]
    public bool? External { get; set; }

    /// <summary>Переменная справочная — хранит размер из ТЗ, геометрию не ведёт и под
    /// <c>unused=true</c> не попадает. <see langword="null"/> — признак не трогается.</summary>
    [JsonPropertyName("information")]
    [Description("Справочная переменная: хранит размер из ТЗ, геометрию не ведёт и под вычистку delete_variable(unused=true) не попадает. Не задан — признак не трогается")]
    public bool? Information { get; set; }
}

/// <summary>Описание переменной для применения к модели.</summary>
/// <param name="Name">Имя переменной</param>
/// <param name="Expression">Выражение</param>
/// <param name="Note">Комментарий</param>
/// <param name="External">Признак «внешняя»; <see langword="null"/> — не трогается</param>
/// <param name="Information">Признак «справочная»; <see langword="null"/> — не трогается</param>
public sealed record VariableSpec(string Name, string Expression, string? Note = null, bool? External = null, bool? Information = null);

/// <summary>Переменная модели с вычисленным значением.</summary>
/// <param name="Name">Имя переменной</param>
/// <param name="Expression">Выражение</param>
/// <param name="Value">Вычисленное значение, мм</param>
/// <param name="Created"><see langword="true"/> — создана; <see langword="false"/> — апдейт существующей</param>
/// <param name="Unused"><see langword="true"/> — переменная не используется в модели</param>
/// <param name="Information"><see langword="true"/> — переменная справочная (<see cref="VariableInput.Information"/>)</param>
/// <param name="External"><see langword="true"/> — переменная внешняя (<see cref="VariableInput.External"/>)</param>
public sealed record VariableResult(string Name, string Expression, double Value, bool Created, bool Unused = false, bool Information = false, bool External = false);
