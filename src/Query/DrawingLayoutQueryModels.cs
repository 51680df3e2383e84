using System.Text.Json.Serialization;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Сводка по типу объекта на листе/виде (карта чертежа).
/// </summary>
public sealed record DrawingObjectSummary(
    string Kind,
    int Count
);

/// <summary>
/// Сведения о вставке фрагмента, обнаруженные в виде.
/// </summary>
public sealed record DrawingInsertionDetail(
    int ViewNumber,
    int Index,
    string Name,
    string FileName,
    string InsertionType,
    double X,
    double Y,
    double Angle,
    double Scale,
    bool Mirror,
    bool Valid
);

/// <summary>
/// Сведения об объекте на листе или внутри вида.
/// </summary>
public sealed record DrawingObjectDetail(
    int ViewNumber,
    int Index,
    string Kind,
    (double X0, double Y0, double X1, double Y1)? Gabarit,
    string? Text = null,
    (double X, double Y)? Anchor = null
);
