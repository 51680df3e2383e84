using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Assemblies;

/// <summary>
/// Чистая валидация аргументов операций со сборкой — без обращения к КОМПАС. Методы бросают
/// <see cref="ArgumentException"/> / <see cref="ArgumentOutOfRangeException"/>
/// / <see cref="InvalidOperationException"/>, а не «мягкую строку»: вызывающий код превращает
/// их в понятное сообщение одинаково для всех мутирующих вызовов.
/// </summary>
public static class AssemblyValidation
{
    /// <summary>КОМПАС 3D открывает детали (.m3d) и сборки (.a3d). Остальное отсекаем до COM-вызова.</summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".m3d", ".a3d" };

    /// <summary>
    /// Проверяет и нормализует путь к файлу компонента. Расширение сверяется регистронезависимо
    /// (<c>.M3D</c> тоже .m3d); путь нормализуется через <see cref="Path.GetFullPath(string)"/>.
    /// </summary>
    public static string NormalizeComponentPath(string path)
    {
        // Null, empty and whitespace-only paths all stop here, so the Trim below never sees null.
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Путь к файлу компонента не задан.", nameof(path));

        // Trimming first lets " part.M3D " match; a name with no extension is rejected.
        var trimmed = path.Trim();
        var extension = Path.GetExtension(trimmed);
        if (!AllowedExtensions.Contains(extension))
            throw new ArgumentException(
                $"Недопустимое расширение файла компонента '{extension}'. Ожидается .m3d (деталь) или .a3d (сборка).",
                nameof(path));

        // A relative path resolves against the process's current directory, so callers get an
        // absolute path.
        return Path.GetFullPath(trimmed);
    }

    /// <summary>Координаты вставки/расстановки — конечные числа.</summary>
    public static void RequireFinitePosition(double x, double y, double z)
    {
        // Only NaN and the infinities fail; zero and negative coordinates pass.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
            throw new ArgumentException("Координаты должны быть конечными числами (не NaN/Infinity).");
    }

    /// <summary>
    /// Значение типа сопряжения: для угла — строго между 0 и 180 градусами, для остальных — > 0
    /// (а не просто &gt;= 0): угол 0 и 180 получаются через <c>mateType=parallel</c> без value;
    /// «без зазора» для остальных — это тип <c>coincidence</c>.
    /// </summary>
    public static void RequireMateValue(MateType type, double value)
    {
        // Types that take no value return before any check, so a NaN value is accepted for them.
        if (!Mates.RequiresValue(type))
            return;

        if (type == MateType.Angle)
        {
            // Both ends are excluded: 90 passes, while 0 and 180 fail because they are parallel
            // mates.
            if (!double.IsFinite(value) || value <= 0 || value >= 180)
                throw new ArgumentOutOfRangeException(nameof(value),
                    "Угол сопряжения (value) должен быть конечным и лежать строго между 0 и 180 градусами " +
                    "(0°/180° вырождаются в параллельность — используйте mateType=parallel с orientation).");
        }
        else if (!double.IsFinite(value) || value <= 0)
        {
            // Zero fails here (use coincidence), while 0.5 passes; negative distances fail too.
            throw new ArgumentOutOfRangeException(nameof(value),
                "Значение сопряжения (расстояние) должно быть конечным и > 0 " +
                "(для нулевого зазора используйте тип coincidence).");
        }
    }

    /// <summary>
    /// Углы поворота — конечные числа в градусах, не больше ±3600° по модулю.
    /// </summary>
    public static void RequireFiniteRotation(double rx, double ry, double rz)
    {
        // Axes are checked in the order rx, ry, rz, and only the first bad one is reported.
        foreach (var (name, value) in new[] { ("rx", rx), ("ry", ry), ("rz", rz) })
        {
            if (!double.IsFinite(value))
                throw new ArgumentException($"Угол поворота {name} должен быть конечным числом (не NaN/Infinity).");
            // The limit is inclusive: ±3600 (ten full turns) passes, and 3600.1 fails.
            if (Math.Abs(value) > MaxRotationDegrees)
                throw new ArgumentOutOfRangeException(name,
                    $"Угол поворота {name}={value}° вне разумных пределов (±{MaxRotationDegrees}°). " +
                    "Углы задаются в ГРАДУСАХ.");
        }
    }

    /// <summary>Потолок разумного угла поворота, градусы.</summary>
    private const double MaxRotationDegrees = 3600;

    /// <summary>Индекс компонента должен лежать в <c>[0; count)</c>; пустая сборка — отдельное, понятное сообщение.</summary>
    public static void RequireIndexInRange(int index, int count, string what, string paramName)
    {
        // Checking count first means an empty assembly gets its own message instead of a
        // meaningless range "[0; -1]".
        if (count <= 0)
            throw new InvalidOperationException($"В сборке нет ни одного {what} — удалять нечего.");
        // With count 3, only 0, 1 and 2 pass.
        if (index < 0 || index >= count)
            throw new ArgumentOutOfRangeException(paramName,
                $"Индекс {what} {index} вне диапазона [0; {count - 1}].");
    }

    /// <summary>
    /// Проверяет, что два компонента — РАЗНЫЕ.
    /// </summary>
    public static void RequireDistinctComponents(int index1, int index2)
    {
        // Only equality is checked here; range is checked separately.
        if (index1 == index2)
            throw new ArgumentException(
                $"Компонент [{index1}] проверяется сам с собой — укажите ДВА разных компонента.");
    }

    /// <summary>
    /// Отвергает сопряжение, ОБЕ стороны которого являются объектами (<paramref name="byDatum1"/>/
    /// <paramref name="byDatum2"/>) одного и того же владельца: одного компонента
    /// (<paramref name="owner1"/> и <paramref name="owner2"/> совпали) или самой сборки
    /// (оба владельца не заданы).
    /// </summary>
    public static void RequireDistinctDatumOwners(bool byDatum1, int? owner1, bool byDatum2, int? owner2)
    {
        // When both owners are null, null == null holds, so two assembly datums are rejected as
        // well. A single datum side, or a component datum paired with an assembly datum, passes.
        if (byDatum1 && byDatum2 && owner1 == owner2)
        {
            var owner = owner1 is int o ? $"компонента [{o}]" : "сборки";
            throw new InvalidOperationException(
                $"Обе стороны — объекты одного и того же {owner}: сопряжение накладывается между РАЗНЫМИ компонентами " +
                "(либо между компонентом и самой сборкой).");
        }
    }
}
