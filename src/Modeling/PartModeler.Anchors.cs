using Kompas6Constants3D;
using KompasAPI7;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler
{
    /// <summary>
    /// Конец кривой эскиза после сшивки концов: объект КОМПАС <see cref="Obj"/>, номер его точки
    /// <see cref="Index"/> (как в <see cref="PointIndex"/>), номер примитива пакета <see cref="Entity"/> и
    /// узел совпадающих концов <see cref="Cluster"/> — общий у всех сшитых концов.
    /// </summary>
    private sealed record Joint(IDrawingObject Obj, int Index, int Entity, int Cluster);

    /// <summary>Конец <paramref name="joint"/> принадлежит примитиву <paramref name="entity"/>.</summary>
    private static bool JointTouches(Joint joint, int entity) => joint.Entity == entity;

    /// <summary>
    /// Опоры эскиза для размеров и ограничений — начало координат и оси X/Y эскиза. Опора
    /// проецируется в эскиз из объектов детали при первом обращении и дальше берётся из кэша;
    /// проекции и служебные объекты уходят в список <c>_owned</c>, который освобождает вызывающий.
    /// </summary>
    private sealed partial class SketchAnchors
    {
        /// <summary>Модельер — через него виден КОМПАС.</summary>
        private readonly PartModeler _modeler;

        /// <summary>Эскиз, в который проецируются опоры.</summary>
        private readonly SketchEntry _entry;

        /// <summary>Объекты, которые освобождает вызывающий по окончании пакета.</summary>
        private readonly List<object> _owned;

        private readonly Dictionary<SketchRef, IDrawingObject> _projected = new();
        private ISketch? _sketch;
        private IPart7? _part;

        public SketchAnchors(PartModeler owner, SketchEntry sketch, List<object> owned)
        {
            _modeler = owner;
            _entry = sketch;
            _owned = owned;
        }

        /// <summary>Опора <paramref name="r"/> как объект эскиза: точка для начала координат, линия для оси.</summary>
        public IDrawingObject Get(SketchRef r)
        {
            if (_projected.TryGetValue(r, out var known)) return known;
            var projection = Project(Source(r), r);
            _projected[r] = projection;
            return projection;
        }

        /// <summary>
        /// Объект детали, проекция которого даёт опору. Начало координат эскиза — проекция начала
        /// координат детали; оси эскиза — проекции осей детали, лежащих в его плоскости
        /// (<see cref="BasePlanes.ToWorld"/>: у XOZ ось Y эскиза — ось Z детали, у YOZ ось X эскиза —
        /// ось Z, ось Y — ось Y).
        /// </summary>
        private ksObj3dTypeEnum Source(SketchRef r)
        {
            if (r == SketchRef.None)
                throw new ArgumentException("Опора эскиза не задана (ref=none).", nameof(r));
            // Only sketches on a base plane or on a plane parallel to it have axes that are parallel
            // to the part's axes and an origin over the part's origin.
            var plane = _entry.Plane?.Plane
                ?? throw new InvalidOperationException(
                    $"Опора {SketchAnchor.Of(r)} есть только у эскиза на базовой или смещённой плоскости; " +
                    "у эскиза на плоскости под углом или через три вершины привязывайтесь к его примитивам.");
            return (r, plane) switch
            {
                (SketchRef.Origin, _) => ksObj3dTypeEnum.o3d_pointCS,
                (SketchRef.XAxis, BasePlane.YOZ) => ksObj3dTypeEnum.o3d_axisOZ,
                (SketchRef.XAxis, _) => ksObj3dTypeEnum.o3d_axisOX,
                (SketchRef.YAxis, BasePlane.XOY) => ksObj3dTypeEnum.o3d_axisOY,
                (SketchRef.YAxis, BasePlane.XOZ) => ksObj3dTypeEnum.o3d_axisOZ,
                (SketchRef.YAxis, _) => ksObj3dTypeEnum.o3d_axisOY,
                _ => throw new ArgumentOutOfRangeException(nameof(r), r, "Неизвестная опора эскиза."),
            };
        }
    }
}
