// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Сеточные обменные файлы подставного
// приложения: STL (двоичный и текстовый) — треугольники тел, и чтение его обратно; VRML 2.0 — по фигуре
// (Shape) с материалом на тело, для превью.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using KompasStandIn.Model;

namespace KompasStandIn;

internal static class StandInStl
{
    private const int HeaderLength = 80, FacetLength = 50;

    /// <summary>Двоичный STL: заголовок 80 байт, число треугольников и по 50 байт на треугольник.</summary>
    public static byte[] WriteBinary(string name, IReadOnlyList<Triangle3> triangles)
    {
        var bytes = new byte[HeaderLength + 4 + FacetLength * triangles.Count];
        var header = Encoding.ASCII.GetBytes("KOMPAS-3D stand-in STL " + name);
        header.AsSpan(0, Math.Min(header.Length, HeaderLength)).CopyTo(bytes);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(HeaderLength), (uint)triangles.Count);
        for (var i = 0; i < triangles.Count; i++)
        {
            var t = triangles[i];
            var at = bytes.AsSpan(HeaderLength + 4 + FacetLength * i);
            var values = new[] { Normal(t), t.A, t.B, t.C };
            for (var k = 0; k < 4; k++)
            {
                BinaryPrimitives.WriteSingleLittleEndian(at[(12 * k)..], (float)values[k].X);
                BinaryPrimitives.WriteSingleLittleEndian(at[(12 * k + 4)..], (float)values[k].Y);
                BinaryPrimitives.WriteSingleLittleEndian(at[(12 * k + 8)..], (float)values[k].Z);
            }
        }
        return bytes;
    }

    /// <summary>Текстовый STL: solid … facet normal … outer loop … endsolid.</summary>
    public static string WriteText(string name, IReadOnlyList<Triangle3> triangles)
    {
        var solid = new string(name.Select(c => c is > ' ' and < (char)127 ? c : '_').ToArray());
        var sb = new StringBuilder($"solid {solid}\n");
        foreach (var t in triangles)
        {
            sb.Append("  facet normal ").Append(Xyz(Normal(t))).Append("\n    outer loop\n");
            foreach (var v in new[] { t.A, t.B, t.C }) sb.Append("      vertex ").Append(Xyz(v)).Append('\n');
            sb.Append("    endloop\n  endfacet\n");
        }
        return sb.Append($"endsolid {solid}\n").ToString();
    }

    /// <summary>Треугольники STL (двоичный узнаётся по длине, как у src StlFile); null — не STL.</summary>
    public static List<Triangle3>? Read(byte[] bytes)
    {
        if (bytes.Length >= HeaderLength + 4)
        {
            var count = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(HeaderLength));
            // Binary is chosen only when the length is exactly 84 + 50 × count (2 triangles → 184
            // bytes), whatever the header holds; any other length is parsed as text.
            if (bytes.Length == HeaderLength + 4 + (long)count * FacetLength)
            {
                Vec3 At(int offset) => new(BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(offset)),
                    BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(offset + 4)), BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(offset + 8)));
                // The normal stored at the start of each facet and the two attribute bytes at
                // offset 48 are skipped; the vertices come from offsets 12, 24 and 36.
                return [.. Enumerable.Range(0, (int)count).Select(i => HeaderLength + 4 + FacetLength * i)
                    .Select(o => new Triangle3(At(o + 12), At(o + 24), At(o + 36)))];
            }
        }
        var text = Encoding.ASCII.GetString(bytes);
        if (!text.TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase)) return null;
        var vertices = new List<Vec3>();
        foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("vertex", StringComparison.OrdinalIgnoreCase)))
        {
            var n = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Skip(1)
                .Select(v => double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            if (n.Length != 3) return null;
            vertices.Add(new Vec3(n[0], n[1], n[2]));
        }
        if (vertices.Count % 3 != 0) return null;
        return [.. Enumerable.Range(0, vertices.Count / 3).Select(i => new Triangle3(vertices[3 * i], vertices[3 * i + 1], vertices[3 * i + 2]))];
    }

    private static Vec3 Normal(Triangle3 t) => t.Area > 0 ? t.Normal : Vec3.Zero;

    private static string Xyz(Vec3 v) => string.Create(CultureInfo.InvariantCulture, $"{v.X:R} {v.Y:R} {v.Z:R}");
}

internal static class StandInVrml
{
    /// <summary>VRML 2.0: фигура на тело — грани IndexedFaceSet (обход против часовой стрелки) и материал.</summary>
    public static string Write(IEnumerable<(string Name, IReadOnlyList<Triangle3> Triangles, int Color, double Opacity)> shapes)
    {
        var sb = new StringBuilder("#VRML V2.0 utf8\n# Подставной КОМПАС: сетка тел для превью\n");
        foreach (var (name, triangles, color, opacity) in shapes)
        {
            var index = new Dictionary<Vec3, int>();
            var points = new List<Vec3>();
            var faces = new StringBuilder();
            foreach (var t in triangles)
            {
                foreach (var v in new[] { t.A, t.B, t.C })
                {
                    if (!index.TryGetValue(v, out var i))
                    {
                        index[v] = i = points.Count;
                        points.Add(v);
                    }
                    faces.Append(i).Append(", ");
                }
                faces.Append("-1,\n");
            }
            sb.Append("# ").Append(name.Replace('\n', ' ')).Append('\n')
              .Append("Shape {\n  appearance Appearance { material Material { diffuseColor ")
              .Append(string.Create(CultureInfo.InvariantCulture,
                  $"{(color & 0xFF) / 255.0:R} {((color >> 8) & 0xFF) / 255.0:R} {((color >> 16) & 0xFF) / 255.0:R} transparency {1 - opacity:R}"))
              .Append(" } }\n  geometry IndexedFaceSet {\n    ccw TRUE\n    solid TRUE\n    coord Coordinate { point [\n");
            foreach (var p in points) sb.Append(string.Create(CultureInfo.InvariantCulture, $"      {p.X:R} {p.Y:R} {p.Z:R},\n"));
            sb.Append("    ] }\n    coordIndex [\n").Append(faces).Append("    ]\n  }\n}\n");
        }
        return sb.ToString();
    }
}
