/*
 * Holds the measurements of a rasterized silhouette and turns them into a multi-line text report.
 * Describe adds the sections in a fixed order: counts and bounding box, raster scale, inscribed
 * circle, narrow spot, thinnest region, offset table, then notes. Numbers are formatted with the
 * invariant culture.
 */
using System;
using System.Collections.Generic;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Результат замера силуэта: счётчики, габарит, растр, вписанная окружность,
/// узкое место и таблица внутренних офсетов.
/// </summary>
public sealed record SilhouetteMeasurement(
    int Entities,
    int Loops,
    ContourBox Box,
    double Resolution,
    int Width,
    int Height,
    double Area,
    int Regions,
    double ThinnestRegion,
    double InscribedRadius,
    (double X, double Y) InscribedAt,
    double? NarrowWidth,
    (double X, double Y)? NarrowAt,
    IReadOnlyList<SilhouetteOffset> Table,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Офсет, на котором силуэт распадается надвое: половина
    /// <see cref="NarrowWidth"/>. <c>null</c>, если перемычки нет.
    /// </summary>
    public double? BreakOffset => NarrowWidth.HasValue ? NarrowWidth.Value / 2d : null;

    /// <summary>Текстовый отчёт о замере.</summary>
    public string Describe()
    {
        string text = Inv(
            $"Силуэт: примитивов {Entities}, замкнутых контуров {Loops}, несвязанных областей {Regions}, габарит {Box.Describe()}, площадь {Area:F2} мм².\n");

        text += Inv(
            $"Растр {Width}×{Height} px, точность {Resolution:0.####} мм/px — это и есть цена чисел ниже.\n");

        text += Inv(
            $"Наибольшая вписанная окружность: R {InscribedRadius:F3} мм, ширина штриха {2 * InscribedRadius:F3} мм, в точке ({InscribedAt.X:F2}, {InscribedAt.Y:F2}).\n");

        // Needs both the width and the point. The offset shown is half the gap: a 3.000 mm gap
        // gives c = 1.500 mm, the same value as BreakOffset.
        text += NarrowWidth is double gap && NarrowAt is (double x, double y)
            ? Inv($"Узкое место: {gap:F3} мм в точке ({x:F2}, {y:F2}) — там силуэт распадается надвое при офсете c = {gap / 2d:F3} мм.\n")
            : "Узкое место: перемычек между частями нет — при сжатии силуэт не разваливается, а съёживается.\n";

        // With a single region this line is left out.
        if (Regions > 1)
        {
            text += Inv($"Самая тонкая область: {ThinnestRegion:F3} мм в самом широком месте — при офсете c ≥ {ThinnestRegion / 2d:F3} мм она пропадает целиком.\n");
        }

        text += "Внутренний офсет c = лицевая грань после равнокатетной фаски 45°:\n";
        text += "     c, мм | кусков | площадь, мм² | доля\n";
        foreach (SilhouetteOffset step in Table)
        {
            // Widths 8, 6, 12 and 5 line the rows up under the header. P1 prints 0.25 as a percent
            // with one decimal.
            text += Inv($"  {step.Offset,8:F3} | {step.Components,6} | {step.Area,12:F2} | {step.Fraction,5:P1}\n");
        }

        if (Notes.Count > 0)
        {
            text += "Оговорки: " + string.Join("; ", Notes) + ".";
        }

        // Each section ends with a newline, so the trailing one is trimmed. The notes line has
        // none.
        return text.TrimEnd('\n');
    }

    /// <summary>
    /// Invariant formatting always uses a dot as the decimal separator, whatever the machine's
    /// locale.
    /// </summary>
    private static string Inv(FormattableString text) => FormattableString.Invariant(text);
}
