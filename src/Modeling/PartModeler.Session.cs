using Kompas.Mcp.Core.Threading;
using Kompas6API5;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler
{
    /// <summary>
    /// Одна инкарнация сессии построения: номер поколения, область хендлов (метка документа) и
    /// общий для эскизов и операций счётчик номеров. Область привязывается к документу лениво —
    /// при выдаче первого хендла (<see cref="Bind"/>); до того хендлов этой инкарнации нет.
    /// </summary>
    internal sealed class BuildScope
    {
        private int _issued;

        /// <summary>Новая инкарнация: <paramref name="generation"/> — её номер (первая — 1).</summary>
        public BuildScope(int generation) => Generation = generation;

        /// <summary>Номер инкарнации: растёт на единицу при каждом сбросе сессии.</summary>
        public int Generation { get; }

        /// <summary>Область хендлов: метка процесса и хеш имени документа
        /// (<see cref="BuildHandles.ScopeToken"/>); до привязки — область без документа.</summary>
        public string Scope { get; private set; } = BuildHandles.UnknownScope;

        /// <summary>Имя документа, к которому привязана инкарнация; <c>null</c> — имя не прочиталось.</summary>
        public string? Document { get; private set; }

        /// <summary>Инкарнация привязана к документу — значит, хендлы она уже выдавала.</summary>
        public bool Bound { get; private set; }

        /// <summary>Привязать инкарнацию к документу <paramref name="document"/> (пусто — документ без имени).</summary>
        public void Bind(string? document)
        {
            Document = string.IsNullOrWhiteSpace(document) ? null : document;
            Scope = BuildHandles.ScopeToken(Document);
            Bound = true;
        }

        /// <summary>Следующий хендл вида <paramref name="kind"/>: номера общие для эскизов и операций и
        /// начинаются с 1, так что в одной инкарнации два хендла одного номера не бывает.</summary>
        public BuildHandle Next(BuildHandleKind kind) => new(kind, Scope, Generation, ++_issued);

        /// <summary>Инкарнация для сообщений: «инкарнация 2, документ «Корпус»».</summary>
        public string Describe() =>
            !Bound ? $"инкарнация {Generation}, хендлов ещё не выдавала"
            : Document is null ? $"инкарнация {Generation}, документ без имени"
            : $"инкарнация {Generation}, документ «{Document}»";
    }

    /// <summary>Эскиз сессии построения (хендл <c>sk_…</c>).</summary>
    private sealed class SketchEntry
    {
        /// <summary>Сам эскиз — объект дерева.</summary>
        public required ksEntity Entity { get; init; }

        /// <summary>Определение эскиза: открывает и закрывает его на редактирование.</summary>
        public required ksSketchDefinition Definition { get; init; }

        /// <summary>Документ-редактор открытого эскиза; <c>null</c> — эскиз закрыт.</summary>
        public ksDocument2D? Editor { get; set; }

        /// <summary>Плоскость, построенная под этот эскиз: удаляется вместе с ним.</summary>
        public ksEntity? OwnedPlane { get; init; }

        /// <summary>Рабочая плоскость эскиза на базовой или смещённой плоскости; <c>null</c> — плоскость
        /// под углом или через три вершины.</summary>
        public SketchPlane? Plane { get; init; }
    }

    /// <summary>Операция сессии построения (хендл <c>op_…</c>).</summary>
    private sealed class FeatureEntry
    {
        /// <summary>Объект операции.</summary>
        public required ksEntity Entity { get; init; }

        /// <summary>Вспомогательный узел операции (точка размещения отверстия): удаляется вместе с ней.</summary>
        public ksEntity? OwnedEntity { get; init; }
    }

    /// <summary>
    /// Исключительный вход синхронного API: вызов выполняется на STA-потоке диспетчера и ждёт
    /// результата, поэтому вызовы разных запросов к КОМПАС не перемежаются. С самого STA-потока
    /// диспетчер выполняет вызов сразу, без очереди.
    /// </summary>
    private sealed class ExclusiveGuard(KompasDispatcher dispatcher)
    {
        /// <summary>Выполнить <paramref name="action"/> исключительно; исключение выходит как есть.</summary>
        public T RunExclusive<T>(Func<T> action) => dispatcher.InvokeAsync(action).GetAwaiter().GetResult();
    }

    private readonly ExclusiveGuard _guard;
}
