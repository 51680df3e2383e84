namespace Kompas.Mcp.Core.Modeling;

/// <summary>Связная область силуэта: число пикселей и наибольшее расстояние до края в ней, px.</summary>
public sealed record DistanceRegion(int Pixels, float Peak);

/// <summary>Перемычка: пиксель седла (индекс в растре по строкам) и её полуширина, px.</summary>
public sealed record DistanceNeck(int Index, float HalfWidth);

/// <summary>Силуэт после внутреннего смещения: число кусков и их площадь в пикселях.</summary>
public sealed record ErosionResult(int Components, int Area);

/// <summary>
/// Евклидово поле расстояний на растре силуэта и то, что по нему меряет
/// <see cref="SilhouetteMeasure"/>: области, перемычку и сжатие силуэта внутрь.
/// Растр — построчно, <c>width × height</c>; всё, что за его краем, считается снаружи.
/// Связность пикселей — по восьми соседям.
/// </summary>
public static class DistanceTransform
{
    /// <summary>
    /// Поле расстояний: у пикселя силуэта (маска 1) — расстояние от его центра до края силуэта, px,
    /// снаружи (маска 0) — 0. Край считается на полпикселя от центра ближайшего наружного пикселя,
    /// так что у любого пикселя силуэта значение не меньше 0.5, а максимум — центр вписанной окружности.
    /// </summary>
    public static float[] Compute(byte[] mask, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(mask);
        if (width <= 0 || height <= 0 || mask.Length != width * height)
            throw new ArgumentException($"Маска {mask.Length} px не совпадает с растром {width}×{height}.", nameof(mask));

        // Pass 1, per column: squared distance to the nearest outside pixel in the same column.
        // Rows -1 and height count as outside, so a column filled to the border still ends.
        var columns = new int[mask.Length];
        for (var x = 0; x < width; x++)
        {
            var gap = 0;
            for (var y = 0; y < height; y++)
            {
                gap = mask[y * width + x] == 0 ? 0 : gap + 1;
                columns[y * width + x] = gap;
            }

            gap = 0;
            for (var y = height - 1; y >= 0; y--)
            {
                var i = y * width + x;
                gap = mask[i] == 0 ? 0 : gap + 1;
                var nearest = Math.Min(columns[i], gap);
                columns[i] = nearest * nearest;
            }
        }

        // Pass 2, per row: lower envelope of the parabolas (x - q)² + columns[q]
        // (Felzenszwalb–Huttenlocher). The virtual columns -1 and width are outside (value 0).
        var field = new float[mask.Length];
        var f = new double[width + 2];
        var sites = new int[width + 2];
        var bounds = new double[width + 3];
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            f[0] = 0;
            f[width + 1] = 0;
            for (var x = 0; x < width; x++)
                f[x + 1] = columns[row + x];

            var k = 0;
            sites[0] = 0;
            bounds[0] = double.NegativeInfinity;
            bounds[1] = double.PositiveInfinity;
            for (var q = 1; q < width + 2; q++)
            {
                // bounds[0] is −∞, so the first site is never dropped.
                var s = Meet(f, sites[k], q);
                while (s <= bounds[k])
                {
                    k--;
                    s = Meet(f, sites[k], q);
                }

                k++;
                sites[k] = q;
                bounds[k] = s;
                bounds[k + 1] = double.PositiveInfinity;
            }

            k = 0;
            for (var q = 1; q <= width; q++)
            {
                while (bounds[k + 1] < q)
                    k++;
                var i = row + q - 1;
                if (mask[i] == 0)
                    continue;
                var d = q - sites[k];
                field[i] = (float)(Math.Sqrt(d * (double)d + f[sites[k]]) - 0.5);
            }
        }

        return field;
    }

    /// <summary>
    /// Связные области силуэта (поле &gt; 0) не меньше <paramref name="minRegion"/> пикселей,
    /// в порядке их первого пикселя по строкам; у каждой — пик поля.
    /// </summary>
    public static IReadOnlyList<DistanceRegion> Regions(float[] field, int width, int height, int minRegion)
    {
        var regions = new List<DistanceRegion>();
        Components(field, width, height, 0, (pixels, peak) =>
        {
            if (pixels >= minRegion)
                regions.Add(new DistanceRegion(pixels, peak));
        });
        return regions;
    }

    /// <summary>
    /// Самая узкая перемычка: седло поля, на котором силуэт распадается на две части при сжатии внутрь.
    /// Части считаются, если каждая возвышается над седлом не меньше чем на <paramref name="persistence"/> px
    /// и к седлу набрала не меньше <paramref name="minRegion"/> пикселей; иначе это зубец края, а не часть.
    /// Из таких сёдел берётся самое низкое — силуэт рвётся там первым. Нет ни одного — <c>null</c>.
    /// </summary>
    public static DistanceNeck? FindNeck(float[] field, int width, int height, double persistence, int minRegion)
    {
        var order = new List<int>();
        for (var i = 0; i < field.Length; i++)
            if (field[i] > 0)
                order.Add(i);
        var pixels = order.ToArray();
        var keys = pixels.Select(i => -field[i]).ToArray();
        // Highest first: parts are born at their peaks and join at the saddles between them.
        Array.Sort(keys, pixels);

        var parent = new int[field.Length];
        Array.Fill(parent, -1);
        var size = new int[field.Length];
        var peak = new float[field.Length];
        DistanceNeck? neck = null;

        foreach (var p in pixels)
        {
            parent[p] = p;
            size[p] = 1;
            peak[p] = field[p];
            var level = field[p];
            var x = p % width;
            var y = p / width;
            for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                if (dx == 0 && dy == 0)
                    continue;
                var nx = x + dx;
                var ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                    continue;
                var q = ny * width + nx;
                if (parent[q] < 0)
                    continue;

                var a = Find(parent, p);
                var b = Find(parent, q);
                if (a == b)
                    continue;

                // Every later saddle is no higher than this one, so the last qualifying join is
                // the lowest.
                if (Math.Min(peak[a], peak[b]) - level >= persistence && Math.Min(size[a], size[b]) >= minRegion)
                    neck = new DistanceNeck(p, level);

                // The part with the higher peak survives the join and keeps its peak.
                if (peak[a] < peak[b])
                    (a, b) = (b, a);
                parent[b] = a;
                size[a] += size[b];
            }
        }

        return neck;
    }

    /// <summary>
    /// Силуэт, сжатый внутрь на <paramref name="radiusPx"/>: пиксели с расстоянием до края больше радиуса.
    /// Куски меньше <paramref name="minRegion"/> пикселей — шум растра: их нет ни в числе кусков, ни в площади.
    /// </summary>
    public static ErosionResult Erode(float[] field, int width, int height, double radiusPx, int minRegion)
    {
        var components = 0;
        var area = 0;
        Components(field, width, height, radiusPx, (pixels, _) =>
        {
            if (pixels < minRegion)
                return;
            components++;
            area += pixels;
        });
        return new ErosionResult(components, area);
    }

    /// <summary>Обходит связные куски пикселей с полем больше <paramref name="above"/>:
    /// для каждого — число пикселей и пик.</summary>
    private static void Components(float[] field, int width, int height, double above, Action<int, float> found)
    {
        ArgumentNullException.ThrowIfNull(field);
        if (width <= 0 || height <= 0 || field.Length != width * height)
            throw new ArgumentException($"Поле {field.Length} px не совпадает с растром {width}×{height}.", nameof(field));

        var seen = new bool[field.Length];
        var stack = new Stack<int>();
        for (var start = 0; start < field.Length; start++)
        {
            if (seen[start] || !(field[start] > above))
                continue;

            seen[start] = true;
            stack.Push(start);
            var pixels = 0;
            var top = 0f;
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                pixels++;
                top = Math.Max(top, field[p]);
                var x = p % width;
                var y = p / width;
                for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var nx = x + dx;
                    var ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                        continue;
                    var q = ny * width + nx;
                    if (seen[q] || !(field[q] > above))
                        continue;
                    seen[q] = true;
                    stack.Push(q);
                }
            }

            found(pixels, top);
        }
    }

    private static int Find(int[] parent, int p)
    {
        var root = p;
        while (parent[root] != root)
            root = parent[root];
        // Path compression keeps later look-ups short.
        while (parent[p] != root)
        {
            var next = parent[p];
            parent[p] = root;
            p = next;
        }
        return root;
    }

    /// <summary>Абсцисса, где парабола с вершиной в <paramref name="q"/> опускается ниже параболы в <paramref name="p"/>.</summary>
    private static double Meet(double[] f, int p, int q) =>
        (f[q] + (double)q * q - (f[p] + (double)p * p)) / (2.0 * (q - p));
}
