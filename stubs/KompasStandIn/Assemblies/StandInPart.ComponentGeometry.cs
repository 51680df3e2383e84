// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Геометрия компонента для сборки — из
// модели его детали (тела и грани в осях компонента), переведённая положением в оси сборки: грани по номеру,
// грани в точке сборки, габарит в осях сборки; узлы компонентов и сопряжений для дерева сборки.
using System.Collections;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

internal sealed partial class StandInPart
{
    /// <summary>Номер грани в детали (порядок list_faces); −1 — грань не этой детали.</summary>
    internal int IndexOfFace(StandInEntity face) => face is StandInFace own ? Faces.ToList().IndexOf(own) : -1;

    /// <summary>Грань детали по номеру; null — такой нет.</summary>
    internal object? FaceAt(int index) => Faces is var faces && index >= 0 && index < faces.Count ? faces[index] : null;

    /// <summary>Габарит в собственных осях: у детали — её тел, у сборки — её компонентов.</summary>
    private Box3 LocalBox => _components.Count > 0
        ? _components.Aggregate(Box3.Empty, (b, c) => b.Union(c.Place.BoxToWorld(c.LocalBox)))
        : Box;

    /// <summary>Габарит компонента в осях сборки; null — тел у него нет.</summary>
    internal Box3? AssemblyBox() => LocalBox is { IsEmpty: false } local ? Place.BoxToWorld(local) : null;

    /// <summary>Габарит в осях этой детали — в осях документа, где она лежит (у компонента — сборки).</summary>
    internal Box3 ToAssemblyBox(Box3 box) => Assembly is null || box.IsEmpty ? box : Box3.Of(box.Corners().Select(ToAssembly));

    /// <summary>
    /// Габарит, который отдаёт GetGabarit: у компонента — в осях сборки, у сборки — всех её компонентов,
    /// у детали — её тел.
    /// </summary>
    internal Box3 GabaritBox => ToAssemblyBox(LocalBox);

    /// <summary>Грани компонентов в точке сборки: точка переводится в оси каждого компонента и ищется на его гранях.</summary>
    internal object? FindInComponents(double x, double y, double z, bool all)
    {
        var found = new List<object>();
        foreach (var component in _components)
        {
            var local = component.Place.Frame.ToLocal(new Vec3(x, y, z));
            switch (component.FindObjectsByPoint(local.X, local.Y, local.Z, all))
            {
                case null: break;
                case IFace face: found.Add(face); break;
                case IEnumerable many: found.AddRange(many.Cast<object>()); break;
                case var other: found.Add(other); break;
            }
        }
        return found.Count switch { 0 => null, 1 => found[0], _ => found.ToArray() };
    }

    /// <summary>Узлы дерева сборки: компоненты по порядку, затем сопряжения.</summary>
    internal IEnumerable<IFeature7> AssemblyNodes =>
        [.. _components.Select(c => (IFeature7)c.Owner), .. Mates.Items.Select(m => (IFeature7)m.Owner)];
}
