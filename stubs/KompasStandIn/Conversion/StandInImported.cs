// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Узел дерева импортированной модели:
// тела из STEP (призмы, вырезы, полупространства — тела той же модели, что строят операции) встают в пересчёт
// отдельными телами; сетка STL телом не становится (у сетки нет ни тел, ни объёма) — её треугольники узел
// держит сам и отдаёт в экспорт сеток, превью и габарит детали. В файле детали тела узла пишутся тем же STEP.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Kompas6Constants3D;
using KompasStandIn.Model;

namespace KompasStandIn;

internal sealed class StandInImported(StandInPart part) : StandInOperation(part, Obj3dType.o3d_importedBody)
{
    /// <summary>Тела из файла (в осях детали).</summary>
    internal List<ModelBody> Solids { get; } = [];

    /// <summary>Треугольники сетки из файла.</summary>
    internal List<Triangle3> Mesh { get; } = [];

    [ModuleInitializer]
    internal static void Register() => StandInPart.FeatureFactories[Obj3dType.o3d_importedBody] = p => new StandInImported(p);

    protected override IEnumerable<(string Note, double Value)> Parameters => [];

    protected override bool Defined => Solids.Count > 0 || Mesh.Count > 0;

    protected override string DefaultName => Solids.Count > 0 ? "Импортированное тело" : "Сетка";

    /// <summary>Каждое тело файла — отдельное тело детали (копия массива — через его перенос).</summary>
    internal override void Apply(StandInBuild build)
    {
        var m = build.Motion;
        foreach (var body in Solids)
        {
            var shape = ReferenceEquals(m, StandInMotion.Identity) ? body
                : body.Map(m.Map, c => new Plane3(m.Map(c.Point), m.MapDirection(c.Normal)));
            build.Bodies.Add(new StandInBodyState(shape, [build.Current ?? this]));
        }
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        if (Solids.Count > 0)
            data["step"] = StandInStep.Write("", 214, "", "", Solids.Select((b, i) => new StandInSolid($"{i + 1}", b)));
        if (Mesh.Count > 0)
            data["mesh"] = new JsonArray([.. Mesh.SelectMany(t => new[] { t.A, t.B, t.C }).SelectMany(v => new[] { v.X, v.Y, v.Z })
                .Select(x => (JsonNode)x)]);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        if ((string?)data["step"] is { } step && StandInStep.Read(step) is { } model)
            Solids.AddRange(model.Solids.Select(s => s.Body));
        if (data["mesh"] is JsonArray mesh)
        {
            var n = mesh.Select(x => (double?)x ?? 0).ToArray();
            for (var i = 0; i + 8 < n.Length; i += 9)
                Mesh.Add(new Triangle3(new(n[i], n[i + 1], n[i + 2]), new(n[i + 3], n[i + 4], n[i + 5]), new(n[i + 6], n[i + 7], n[i + 8])));
        }
        return Defined;
    }
}
