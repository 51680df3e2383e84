using Kompas.Mcp.Core.Interop;
using Kompas6API5;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler
{
    /// <summary>Направление ребра жёсткости: по нормали к плоскости эскиза.</summary>
    private const short NormalToSketchDirection = 0;

    /// <summary>Зеркалировать деталь целиком — все её элементы.</summary>
    private const short MirrorElementsAll = 0;

    /// <summary>Число (или значение выражения) больше нуля.</summary>
    private static bool HasPositive(ParameterInput input) => input.Value > 0;

    /// <summary>
    /// После успешного Create(): связать выражения параметров <paramref name="links"/> с параметрами
    /// построенной операции <paramref name="entity"/>, перестроить деталь и записать в
    /// <paramref name="report"/>, что с чем связано. Параметры-числа остаются числами.
    /// </summary>
    private void LinkCreatedFeature(ksPart part, ksEntity entity, (string Label, ParameterInput Input)[] links,
        FeatureLinkReport? report)
    {
        var doc = ActiveDoc3D();
        try
        {
            FeatureParameterBinder.BindEntity(part, doc, entity, links);
        }
        finally { ReleaseCom(doc); }
        report?.Fill(FeatureParameterBinder.Describe(links));
    }

    /// <summary>
    /// Грани <paramref name="faceIndices"/> (повторы убираются) — в коллекцию граней
    /// <paramref name="faceArray"/> операции; грани и коллекцией владеет <paramref name="com"/>.
    /// <paramref name="what"/> — операция в родительном падеже для сообщений («оболочки»).
    /// </summary>
    private static void SelectFaces(ksPart part, IReadOnlyList<int> faceIndices, ComScope com, object faceArray, string what)
    {
        ArgumentNullException.ThrowIfNull(faceIndices);
        var collection = com.Own(faceArray) as ksEntityCollection
                         ?? throw new InvalidOperationException($"Коллекция граней {what} — не ksEntityCollection.");
        var picked = faceIndices.Distinct().ToList();
        if (picked.Count == 0)
            throw new ArgumentException($"Нужна хотя бы одна грань для {what}.", nameof(faceIndices));
        // Every face is selected before any is added, so a bad index leaves the collection empty.
        var faces = picked.Select(i => com.Own(SelectFaceByIndex(part, i))).ToList();
        foreach (var face in faces)
            collection.Add(face);
    }

    /// <summary>
    /// Операции сессии по хендлам <paramref name="featureIds"/> (повторы убираются) — в коллекцию
    /// <paramref name="array"/> копируемых элементов. Объектами операций владеет сессия, не
    /// <paramref name="com"/>.
    /// </summary>
    private void AddFeaturesToArray(ksPart part, IReadOnlyList<string> featureIds, ComScope com, ksEntityCollection array)
    {
        ArgumentNullException.ThrowIfNull(featureIds);
        var picked = featureIds.Distinct(StringComparer.Ordinal).ToList();
        if (picked.Count == 0)
            throw new ArgumentException("Нужна хотя бы одна операция (хендл op_…).", nameof(featureIds));
        // All handles are resolved first, so an unknown one adds nothing to the array.
        var entities = picked.Select(RequireFeature).ToList();
        foreach (var entity in entities)
            array.Add(entity);
    }
}
