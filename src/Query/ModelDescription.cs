using Kompas.Mcp.Core.Embodiments;
using Kompas.Mcp.Core.Validation;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Состояние модельного документа, пригодное для машинного чтения и сравнения: имя,
/// габарит, сведения о детали, тела, признаки, переменные, компоненты и исполнения.
/// Это снимок состояния, а не ход событий.
/// </summary>
public sealed record ModelDescription
{
    /// <summary>
    /// Only Name and the other required members lack defaults; the optional strings and lists start
    /// empty rather than null.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Путь к файлу документа; пустая строка, если путь не известен.
    /// </summary>
    public string DocumentPath { get; init; } = "";

    /// <summary>
    /// Истина, когда у документа читается устойчивая идентичность (путь к файлу).
    /// </summary>
    public bool DocumentIdentityRead { get; init; } = true;

    /// <summary>
    /// Истина, когда идентичность документа прочитана и путь к файлу непуст.
    /// </summary>
    public bool IsSaved =>
        DocumentIdentityRead && DocumentPath.Length > 0;

    /// <summary>
    /// Имя детали, как оно в свойствах документа.
    /// </summary>
    public string PartName { get; init; } = "";

    /// <summary>
    /// Обозначение детали, как оно в свойствах документа.
    /// </summary>
    public string PartMarking { get; init; } = "";

    /// <summary>
    /// Истина, когда геометрия отсутствует.
    /// </summary>
    public required bool IsEmpty { get; init; }

    /// <summary>
    /// Индекс компонента, чей документ описан этой записью; null для верхнего документа.
    /// </summary>
    public int? ComponentIndex { get; init; }

    /// <summary>
    /// A null box means no extent was recorded, so readers must check for null before using it.
    /// </summary>
    public BoundingBox? Box { get; init; }

    /// <summary>
    /// Сведения о массе детали; null, если они не прочитаны.
    /// </summary>
    public PartInfo? Mass { get; init; }

    /// <summary>Рабочие тела детали.</summary>
    public required IReadOnlyList<BodyInfo> Bodies { get; init; }

    /// <summary>Типы поверхностей граней.</summary>
    public required IReadOnlyList<string> FaceTypes { get; init; }

    /// <summary>Типы рёбер.</summary>
    public required IReadOnlyList<string> EdgeTypes { get; init; }

    /// <summary>
    /// Признаки дерева построения детали.
    /// </summary>
    public required IReadOnlyList<FeatureInfo> Features { get; init; }

    /// <summary>
    /// This flag is required and has no default, so every builder must set it explicitly.
    /// </summary>
    public required bool Imported { get; init; }

    /// <summary>
    /// Переменные детали.
    /// </summary>
    public required IReadOnlyList<VariableInfo> Variables { get; init; }

    /// <summary>
    /// Имена неиспользуемых переменных детали.
    /// </summary>
    public IReadOnlyList<string> UnusedVariables { get; init; } = [];

    /// <summary>Ошибки, возникшие при чтении документа.</summary>
    public IReadOnlyList<OperationError> Errors { get; init; } = [];

    /// <summary>
    /// Компоненты сборки.
    /// </summary>
    public IReadOnlyList<ComponentInfo> Components { get; init; } = [];

    /// <summary>
    /// Сопряжения сборки.
    /// </summary>
    public IReadOnlyList<MateInfo> Mates { get; init; } = [];

    /// <summary>
    /// Истина, когда документ является сборкой.
    /// </summary>
    public bool IsAssembly { get; init; }

    /// <summary>Перечень исполнений документа.</summary>
    public IReadOnlyList<EmbodimentInfo> Embodiments { get; init; } = [];

    /// <summary>Число исполнений документа.</summary>
    public int EmbodimentCount { get; init; }

    /// <summary>Имя исполнения, активного в момент чтения.</summary>
    public string CurrentEmbodiment { get; init; } = "";

    /// <summary>
    /// Истина, когда документ требует перестроения.
    /// </summary>
    public bool NeedsRebuild { get; init; }

    /// <summary>
    /// Имя типа документа.
    /// </summary>
    public string DocumentTypeName { get; init; } = "деталь";

    /// <summary>
    /// Callers must set Name, IsEmpty, Bodies, FaceTypes, EdgeTypes, Features, Imported and
    /// Variables in the object initializer, or the code does not compile. Record equality compares
    /// the list members by reference, so two snapshots whose lists hold the same items but are
    /// different instances are not equal.
    /// </summary>
    public ModelDescription()
    {
    }
}
