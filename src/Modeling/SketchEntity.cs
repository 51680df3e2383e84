namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Примитив эскиза во внутренней модели: координаты — уже числа в миллиметрах, углы — в градусах.
/// Собирается <see cref="SketchEntityInputs.Parse(IReadOnlyList{SketchEntityInput})"/> из ввода
/// и <see cref="SketchFillets.Apply"/> (дуги скруглений); какие поля значимы, решает <see cref="Kind"/>.
/// </summary>
public sealed record SketchEntity
{
    /// <summary>Тип примитива.</summary>
    public SketchEntityKind Kind { get; init; }

    /// <summary>Опорные точки: у line и axis — начало и конец, у rectangle — два противоположных угла,
    /// у arc3points — начало, промежуточная точка и конец, у polyline и spline — вершины, у point —
    /// сама точка, у text — точка вставки (левый край базовой линии).</summary>
    public IReadOnlyList<(double X, double Y)> Points { get; init; } = Array.Empty<(double X, double Y)>();

    /// <summary>Центр окружности, дуги, эллипса или многоугольника, мм.</summary>
    public double CenterX { get; init; }

    /// <summary>Центр окружности, дуги, эллипса или многоугольника, мм.</summary>
    public double CenterY { get; init; }

    /// <summary>Радиус окружности и дуги; у многоугольника — радиус окружности, по которой он строится
    /// (см. <see cref="Inscribed"/>).</summary>
    public double Radius { get; init; }

    /// <summary>Начальный угол дуги, градусы.</summary>
    public double StartAngle { get; init; }

    /// <summary>Конечный угол дуги, градусы.</summary>
    public double EndAngle { get; init; }

    /// <summary>Направление дуги: true — против часовой стрелки.</summary>
    public bool CounterClockwise { get; init; } = true;

    /// <summary>Большая полуось эллипса, мм.</summary>
    public double SemiMajor { get; init; }

    /// <summary>Малая полуось эллипса, мм.</summary>
    public double SemiMinor { get; init; }

    /// <summary>Поворот, градусы: наклон эллипса, угол первой вершины многоугольника, наклон текста.</summary>
    public double Angle { get; init; }

    /// <summary>Число вершин многоугольника.</summary>
    public int VertexCount { get; init; }

    /// <summary>Многоугольник вписан в окружность <see cref="Radius"/> (вершины на ней);
    /// false — описан вокруг неё.</summary>
    public bool Inscribed { get; init; } = true;

    /// <summary>Ломаная замкнута: последнюю вершину с первой соединяет замыкающее звено.</summary>
    public bool Closed { get; init; }

    /// <summary>Вспомогательная геометрия: не входит в контуры.</summary>
    public bool Construction { get; init; }

    /// <summary>Строка надписи.</summary>
    public string? Text { get; init; }

    /// <summary>Шрифт надписи; null — шрифт КОМПАС по умолчанию.</summary>
    public string? FontName { get; init; }

    /// <summary>Высота символов надписи, мм.</summary>
    public double Height { get; init; }

    /// <summary>Коэффициент ширины символов надписи.</summary>
    public double WidthFactor { get; init; } = 1;

    /// <summary>Полужирная надпись.</summary>
    public bool Bold { get; init; }

    /// <summary>Курсивная надпись.</summary>
    public bool Italic { get; init; }

    /// <summary>Выравнивание надписи по точке вставки по горизонтали.</summary>
    public TextAlign Align { get; init; }

    /// <summary>Выравнивание надписи по точке вставки по вертикали.</summary>
    public TextVAlign VAlign { get; init; }

    /// <summary>У дуги скругления (arc3points) — какие два примитива она скругляет; иначе null.</summary>
    public SketchFilletOf? FilletOf { get; init; }
}
