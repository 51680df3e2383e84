// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Экспорт и импорт 3D-документа: в файл
// уходят тела детали (у сборки — и тела компонентов, переведённые в оси сборки) с их цветом — STEP (свой простой
// вид: тела призмами), STL (треугольники, двоичный или текстовый) или VRML (превью); импорт STEP даёт узел дерева
// с телами файла (в сборку с файлами компонентов — по компоненту на тело, файлы .m3d рядом с исходником), импорт
// STL — узел сетки без тел. Прочие форматы — COMException.
using System.Runtime.InteropServices;
using System.Text;
using Kompas6Constants;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

internal sealed partial class StandInDocument3D : IKompasDocument3D1
{
    public bool ConvertToAdditionFormat(string path, AdditionConvertParameters parameters)
    {
        var format = (int)parameters.Format;
        var items = Exchange(_top, null, "").ToList();
        var name = Path.GetFileNameWithoutExtension(path);
        try
        {
            switch (format)
            {
                case 3 or 203 or 214 or 242:
                    File.WriteAllText(path, StandInStep.Write(Path.GetFileName(path), format, _top.Name, _top.Marking,
                        items.Where(i => i.Body is not null).Select(i => new StandInSolid(i.Name, i.Body!, i.Color, i.Opacity))));
                    break;
                case 6:
                    var triangles = items.SelectMany(i => i.Triangles).ToList();
                    if (parameters.FormatBinary) File.WriteAllBytes(path, StandInStl.WriteBinary(name, triangles));
                    else File.WriteAllText(path, StandInStl.WriteText(name, triangles));
                    break;
                case 5:
                    File.WriteAllText(path, StandInVrml.Write(items.Select(i => (i.Name, i.Triangles, i.Color, i.Opacity))));
                    break;
                default:
                    throw new COMException($"Подставной КОМПАС: экспорт в формат {format} не поддерживается.");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        return true;
    }

    public bool ConvertFromAdditionFormat(string path, AdditionConvertParameters parameters)
    {
        var format = (int)parameters.Format;
        if (format is not (-3 or -6))
            throw new COMException($"Подставной КОМПАС: импорт формата {format} не поддерживается.");
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }

        if (format == -6)
        {
            var mesh = StandInStl.Read(bytes);
            if (mesh is not { Count: > 0 }) return false;
            var node = new StandInImported(_top);
            node.Mesh.AddRange(mesh);
            return node.Create();
        }

        var model = StandInStep.Read(Encoding.UTF8.GetString(bytes));
        if (model is not { Solids.Count: > 0 }) return false;
        if (model.Name.Length > 0) _top.Name = model.Name;
        if (model.Marking.Length > 0) _top.Marking = model.Marking;
        if (!_top.Detail && parameters.NeedCreateComponentsFiles)
            return model.Solids.Select((s, i) => InsertComponent(path, i, s)).ToList().All(done => done);
        return Import(_top, model.Solids);
    }

    /// <summary>Тела файла — узлом дерева детали; цвет тела, отличный от умолчания, — его собственный вид.</summary>
    private static bool Import(StandInPart part, IReadOnlyList<StandInSolid> solids)
    {
        var node = new StandInImported(part);
        node.Solids.AddRange(solids.Select(s => s.Body));
        if (!node.Create()) return false;
        for (var i = 0; i < solids.Count && i < part.Bodies.Count; i++)
        {
            var (s, body) = (solids[i], part.Bodies[i]);
            if (s.Color == StandInLook.DefaultColor && s.Opacity >= 1) continue;
            body.GetAdvancedColor(out _, out var ambient, out var diffuse, out var specularity, out var shininess, out _, out var emission);
            body.SetAdvancedColor(s.Color, ambient, diffuse, specularity, shininess, s.Opacity, emission);
            body.UseColor = 0;
        }
        return true;
    }

    /// <summary>Тело файла — деталью в файле рядом с исходником (имя свободное), вставленной компонентом.</summary>
    private bool InsertComponent(string source, int index, StandInSolid solid)
    {
        var stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(source))!, $"{Path.GetFileNameWithoutExtension(source)}_{index + 1}");
        var file = stem + ".m3d";
        for (var n = 2; File.Exists(file); n++) file = $"{stem} ({n}).m3d";
        var document = (StandInDocument3D)Create(App, DocumentTypeEnum.ksDocumentPart);
        document._top.Name = solid.Name;
        return Import(document._top, [solid]) && document.SaveAs(file) && _top.Insert(file, null) is not null;
    }

    /// <summary>Что уходит в файл: тела (и сетки импорта) детали, затем компонентов — в осях этого документа.</summary>
    private static IEnumerable<StandInExchangeItem> Exchange(StandInPart part, Frame? place, string prefix)
    {
        foreach (var body in part.Bodies)
        {
            body.GetAdvancedColor(out var color, out _, out _, out _, out _, out var opacity, out _);
            var shape = place is null ? body.Shape : Move(body.Shape, place);
            yield return new(prefix + body.Name, shape, shape.Triangles, color, opacity);
        }
        foreach (var mesh in part.Tree.OfType<StandInImported>().Where(e => !e.Excluded && e.Mesh.Count > 0))
            yield return new(prefix + mesh.name, null,
                place is null ? mesh.Mesh : [.. mesh.Mesh.Select(t => new Triangle3(place.ToWorld(t.A), place.ToWorld(t.B), place.ToWorld(t.C)))],
                part.Look.Color, part.Look.Opacity);
        foreach (var component in part.Components)
        {
            var frame = component.Place.Frame;
            var inDocument = place is null ? frame : Move(frame, place);
            foreach (var item in Exchange(component, inDocument, $"{prefix}{component.Name}/"))
                yield return item;
        }
    }

    private static ModelBody Move(ModelBody body, Frame place) =>
        body.Map(p => Move(p, place), c => new Plane3(place.ToWorld(c.Point), place.DirectionToWorld(c.Normal)));

    private static Prism Move(Prism prism, Frame place) => new(Move(prism.Frame, place), prism.Profile, prism.Z0, prism.Z1);

    /// <summary>Система координат <paramref name="frame"/>, заданная в осях <paramref name="place"/>, — в осях документа.</summary>
    private static Frame Move(Frame frame, Frame place) =>
        Frame.Create(place.ToWorld(frame.Origin), place.DirectionToWorld(frame.Z), place.DirectionToWorld(frame.X));
}

/// <summary>Тело или сетка в обменном файле: имя, тело (у сетки — нет), треугольники, цвет и непрозрачность.</summary>
internal sealed record StandInExchangeItem(string Name, ModelBody? Body, IReadOnlyList<Triangle3> Triangles, int Color, double Opacity);
