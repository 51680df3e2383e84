/*
 * Builds an elementary solid (block, cylinder, sphere or cone) in the active 3D part, with all
 * work done inside one `_dispatcher.InvokeAsync` call. `PrimitiveAsync` resolves the parameter
 * inputs through the API5 top part and validates them. It then adds the body through the API7
 * `ElementaryBodies` collection, places and sizes it, updates it, and checks that the part volume
 * moved the way the chosen operation implies. Expression inputs are then bound and described for
 * the report. The new node is registered with `PartModeler` using the tree count taken before the
 * add. If anything fails after the add, the body is deleted and the document rebuilt before the
 * original error is rethrown.
 */
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;
using Kompas.Mcp.Core.Validation;
using KompasAPI7;
using Kompas6API5;
using Kompas6Constants3D;
using System.Runtime.Versioning;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Создание элементарных тел через <c>ElementaryBodies.Add</c>.
/// Параметры задаются на свойствах интерфейса созданного объекта.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PrimitiveService
{
    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;
    /// <summary>
    /// Reads the feature tree count before the add and registers the new node afterwards.
    /// </summary>
    private readonly PartModeler _modeler;

    public PrimitiveService(KompasSession session, KompasDispatcher dispatcher, PartModeler modeler)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _modeler = modeler ?? throw new ArgumentNullException(nameof(modeler));
    }

    /// <summary>
    /// Returns the result of `RegisterApi7NodeOnSta`. `Configure` reads only the sizes a kind uses:
    /// length, width and height for a block, diameter and height for a cylinder or cone, and
    /// diameter for a sphere.
    /// </summary>
    public Task<string> PrimitiveAsync(
        PrimitiveKind kind,
        ParameterInput x,
        ParameterInput y,
        ParameterInput z,
        ParameterInput? length = null,
        ParameterInput? width = null,
        ParameterInput? height = null,
        ParameterInput? diameter = null,
        PrimitiveResult result = PrimitiveResult.NewBody,
        bool forward = true,
        string? name = null,
        CoordinateAxis axis = CoordinateAxis.Z,
        CancellationToken ct = default,
        FeatureLinkReport? report = null)
        => _dispatcher.InvokeAsync(() =>
        {
            // The API5 part is needed only while resolving inputs, so it is released at once, even
            // if a resolve throws.
            var part5 = TopPart5();
            try
            {
                // Resolution comes before validation, so `Validate` and the finiteness check see
                // numeric values.
                x = Resolve(part5, x, "x");
                y = Resolve(part5, y, "y");
                z = Resolve(part5, z, "z");
                length = Resolve(part5, length, "length");
                width = Resolve(part5, width, "width");
                height = Resolve(part5, height, "height");
                diameter = Resolve(part5, diameter, "diameter");
            }
            finally
            {
                ComHelper.Release(part5);
            }

            Primitives.Validate(kind, length?.Value, width?.Value, height?.Value, diameter?.Value);
            Primitives.ValidateAxis(kind, axis);
            // Rejects NaN and infinities in the anchor point; sizes are checked by
            // `Primitives.Validate` above.
            if (!double.IsFinite(x.Value) || !double.IsFinite(y.Value) || !double.IsFinite(z.Value))
            {
                throw new ArgumentException("Координаты точки привязки должны быть конечными числами.");
            }

            var doc = _session.Application.ActiveDocument as IKompasDocument3D
                ?? throw new InvalidOperationException("Активный документ не является 3D-документом.");
            var top = doc.TopPart
                ?? throw new InvalidOperationException("Не удалось получить TopPart активного документа.");

            var container = top as IModelContainer
                ?? throw new InvalidOperationException("Деталь не приводится к IModelContainer.");
            // A null `ElementaryBodies` is reported as an unsupported program version rather than
            // as a null reference later.
            var bodies = container.ElementaryBodies
                ?? throw new InvalidOperationException("ElementaryBodies недоступны (нужен КОМПАС v21 и новее).");

            // The volume baseline feeds both `RequireVolumeChanged` and the nominal comparison.
            // The tree count lets registration find the node created by `Add`.
            var volumeBefore = CurrentVolume();
            var treeBefore = _modeler.TreeCountOnSta();
            ElementaryBody body = bodies.Add(Primitives.ToObj3dType(kind))
                ?? throw new InvalidOperationException($"ElementaryBodies.Add({kind}) вернул null.");
            try
            {
                // The operation result is set before placement and sizing.
                body.OperationResult = Primitives.ToOperationResult(result);
                // A null from `Normalize` leaves the name that `Add` assigned.
                var resolvedName = FeatureName.Normalize(name, nameof(name));
                if (resolvedName is not null)
                {
                    body.Name = resolvedName;
                }

                Place(body, top, x.Value, y.Value, z.Value, axis);
                Configure(body, kind, length?.Value, width?.Value, height?.Value, diameter?.Value, forward);

                // A FALSE update throws with a hint from `Explain`, and the catch below then
                // removes the half-built body.
                if (!body.Update())
                {
                    throw new InvalidOperationException(
                        $"Update() примитива вернул FALSE: {Explain(result)}");
                }

                // With `NewBody`, a volume of 1000 before and 1000.0000005 after is a gain smaller
                // than 1e-6, so this throws and the body is rolled back.
                var volumeAfter = RequireVolumeChanged(volumeBefore, result);
                // Returns an empty string when no input is an expression, so `Fill` then gets an
                // empty description.
                var links = LinkParameters(kind, x, y, z, length, width, height, diameter);
                report?.Fill(links);
                var nominal = PrimitiveVolumeCheck.Nominal(kind, length?.Value, width?.Value, height?.Value, diameter?.Value);
                var volumeNote = PrimitiveVolumeCheck.Compare(result, nominal, volumeBefore, volumeAfter);
                if (volumeNote is not null)
                {
                    // The volume note is appended without leading whitespace.
                    report?.Append(volumeNote.TrimStart());
                }

                // treeBefore is the tree count taken before Add.
                return _modeler.RegisterApi7NodeOnSta(treeBefore, null, false);
            }
            catch
            {
                // Примитив не должен оставаться в модели после ошибки построения.
                try
                {
                    // Deletes the owning object. Any failure here is swallowed so that the
                    // original exception, not a cleanup error, reaches the caller.
                    body.Owner?.Delete();
                }
                catch
                {
                }

                try
                {
                    // Rebuilds after the deletion; this failure is swallowed for the same reason.
                    RebuildAfterRollback();
                }
                catch
                {
                }

                throw;
            }
            finally
            {
                // `body` and `bodies` are released on both success and failure.
                ComHelper.Release(body);
                ComHelper.Release(bodies);
            }
        },
            ct);

    /// <summary>
    /// Builds the label list for the anchor point and for each size that was supplied, and binds it
    /// only if at least one input is an expression. A cone's diameter gets a different label from
    /// the cylinder and sphere diameter, and height is labelled as the first distance.
    /// </summary>
    private string LinkParameters(
        PrimitiveKind kind,
        ParameterInput x,
        ParameterInput y,
        ParameterInput z,
        ParameterInput? length,
        ParameterInput? width,
        ParameterInput? height,
        ParameterInput? diameter)
    {
        var parameters = new List<(string Label, ParameterInput Input)>
        {
            ("Координата X", x),
            ("Координата Y", y),
            ("Координата Z", z),
        };
        if (length is { } lengthInput)
        {
            parameters.Add(("Длина", lengthInput));
        }

        if (width is { } widthInput)
        {
            parameters.Add(("Ширина", widthInput));
        }

        if (height is { } heightInput)
        {
            parameters.Add(("Расстояние 1", heightInput));
        }

        if (diameter is { } diameterInput)
        {
            parameters.Add((kind == PrimitiveKind.Cone ? "Диаметр основания" : "Диаметр", diameterInput));
        }

        // Returns early so that no API5 document is touched when everything is a plain number.
        if (!parameters.Any(p => p.Input.IsExpression))
        {
            return "";
        }

        var doc = _session.Kompas.ActiveDocument3D() as ksDocument3D
            ?? throw new InvalidOperationException("Нет активного 3D-документа.");
        try
        {
            var part = doc.GetPart((int)Part_Type.pTop_Part) as ksPart
                ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
            try
            {
                // Runs after the primitive's `Update` has succeeded. `Describe` then produces the
                // text passed to `report.Fill`.
                FeatureParameterBinder.BindLastNode(part, doc, parameters);
                return FeatureParameterBinder.Describe(parameters);
            }
            finally
            {
                ComHelper.Release(part);
            }
        }
        finally
        {
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// Quietly does nothing when no 3D document is active, since it runs only during rollback.
    /// </summary>
    private void RebuildAfterRollback()
    {
        if (_session.Kompas.ActiveDocument3D() is not ksDocument3D doc)
        {
            return;
        }

        try
        {
            doc.RebuildDocument();
        }
        finally
        {
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// Returns the API5 top part, which the caller must release; the document wrapper is released
    /// here.
    /// </summary>
    private ksPart TopPart5()
    {
        var doc = _session.Kompas.ActiveDocument3D() as ksDocument3D
            ?? throw new InvalidOperationException("Нет активного 3D-документа.");
        try
        {
            return doc.GetPart((int)Part_Type.pTop_Part) as ksPart
                ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
        }
        finally
        {
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// Replaces only `Value` with the binder's result; the other fields of the input are copied by
    /// `with`.
    /// </summary>
    private static ParameterInput Resolve(ksPart part, ParameterInput input, string parameter)
        => input with { Value = FeatureParameterBinder.Resolve(part, input, parameter) };

    /// <summary>
    /// Passes a missing optional size through as null.
    /// </summary>
    private static ParameterInput? Resolve(ksPart part, ParameterInput? input, string parameter)
        => input is { } value ? Resolve(part, value, parameter) : null;

    /// <summary>
    /// Sets the local origin to the anchor point. For axis Z the default orientation is kept and
    /// the method returns early. For X or Y, the part's default axis object becomes the directing
    /// object of the local Z axis, which is made the lead axis. Each COM object is released in
    /// reverse order of acquisition.
    /// </summary>
    private static void Place(IElementaryBody body, IPart7 top, double x, double y, double z, CoordinateAxis axis)
    {
        ILocalCoordinateSystem position = body.Position
            ?? throw new InvalidOperationException("Position примитива недоступна.");
        try
        {
            position.X = x;
            position.Y = y;
            position.Z = z;
            if (axis == CoordinateAxis.Z)
            {
                return;
            }

            // Throws if the part does not expose the requested axis, and the message advises
            // building along Z instead.
            var direction = top.DefaultObject[CoordinateAxes.ToKsObj3dType(axis)]
                ?? throw new InvalidOperationException(
                    $"Координатная ось {axis} детали недоступна — развернуть примитив нечем " +
                    "(стройте вдоль Z и разворачивайте тело отдельно).");
            try
            {
                position.OrientationType = default(ksOrientationTypeEnum);
                var axesParam = position.LocalCSParameters as ILocalCSAxesDirectionParam
                    ?? throw new InvalidOperationException(
                        "Параметры ЛСК примитива не приводятся к ILocalCSAxesDirectionParam — ось задать нечем, стройте вдоль Z (axis=Z).");
                try
                {
                    axesParam.LeadAxis = ksObj3dTypeEnum.o3d_axisOZ;
                    // A FALSE return is turned into an exception, so the caller's rollback removes
                    // the body.
                    if (!axesParam.SetDirectingObject(ksObj3dTypeEnum.o3d_axisOZ, direction))
                    {
                        throw new InvalidOperationException(
                            $"ЛСК примитива не приняла ось {axis} направляющей (SetDirectingObject вернул FALSE).");
                    }
                }
                finally
                {
                    ComHelper.Release(axesParam);
                }
            }
            finally
            {
                ComHelper.Release(direction);
            }
        }
        finally
        {
            ComHelper.Release(position);
        }
    }

    /// <summary>
    /// Casts the body to the interface for its kind; an unmatched kind is left unchanged. Heights
    /// use the indexed `[true]` setter with a blind end type and the normal direction, and
    /// `forward` picks the side.
    /// </summary>
    private static void Configure(
        object body,
        PrimitiveKind kind,
        double? length,
        double? width,
        double? height,
        double? diameter,
        bool forward)
    {
        switch (kind)
        {
            case PrimitiveKind.Block:
                var block = (IBlockBySizes)body;
                block.BlockPosition = default(ksBlockPositionTypeEnum);
                block.Length = length!.Value;
                block.Width = width!.Value;
                block.Height[true] = height!.Value;
                block.LengthDirection = true;
                block.WidthDirection = true;
                block.HeightDirection = ksDirectionTypeEnum.dtNormal;
                block.ForwardDirection = forward;
                block.HeightType[true] = ksEndTypeEnum.etBlind;
                return;
            case PrimitiveKind.Cylinder:
                var cylinder = (ICylinder)body;
                cylinder.Diameter = diameter!.Value;
                cylinder.Height[true] = height!.Value;
                cylinder.HeightDirection = ksDirectionTypeEnum.dtNormal;
                cylinder.ForwardDirection = forward;
                cylinder.HeightType[true] = ksEndTypeEnum.etBlind;
                return;
            case PrimitiveKind.Sphere:
                ((ISphere)body).Diameter = diameter!.Value;
                return;
            case PrimitiveKind.Cone:
                var cone = (IConeByHeight)body;
                cone.BaseDiameter = diameter!.Value;
                // `BaseDiameter` takes the input while this second diameter is zero.
                cone.Diameter[true] = 0d;
                cone.Height[true] = height!.Value;
                cone.ConeDirection = ksDirectionTypeEnum.dtNormal;
                cone.ForwardDirection = forward;
                cone.HeightType[true] = ksEndTypeEnum.etBlind;
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Compares the current volume with the baseline using a 1e-6 tolerance. `Subtract` must lose
    /// at least 1e-6, `Intersect` must change by at least that much in either direction, and
    /// `NewBody` and `Union` must gain at least that much. For example, `Subtract` from 500 to
    /// 499.9999995 is not at or below 499.999999, so it throws. Any other result returns the volume
    /// unchecked.
    /// </summary>
    private double RequireVolumeChanged(double before, PrimitiveResult result)
    {
        var now = CurrentVolume();
        switch (result)
        {
            case PrimitiveResult.Subtract when now <= before - 1e-6:
                return now;
            case PrimitiveResult.Subtract:
                throw new InvalidOperationException(
                    "Вычитание примитива не удалило материал: тело не пересекается с ним. Сверьте точку привязки и размеры (для блока x,y,z — это УГОЛ, а не центр).");
            case PrimitiveResult.Intersect when Math.Abs(now - before) >= 1e-6:
                return now;
            case PrimitiveResult.Intersect:
                throw new InvalidOperationException(
                    "Пересечение с примитивом не изменило тело — примитив накрывает его целиком или не задевает.");
            case PrimitiveResult.NewBody when now >= before + 1e-6:
                return now;
            case PrimitiveResult.NewBody:
                throw new InvalidOperationException(
                    "Примитив не добавил материала: нулевые размеры или он целиком внутри существующего тела.");
            case PrimitiveResult.Union when now >= before + 1e-6:
                return now;
            case PrimitiveResult.Union:
                throw new InvalidOperationException(
                    "Примитив не добавил материала: нулевые размеры или он целиком внутри существующего тела.");
            default:
                return now;
        }
    }

    /// <summary>
    /// Asks the API5 top part for mass properties and returns their `v`, or 0 when the call yields
    /// no `ksMassInertiaParam`. `raw`, `part` and `doc` are released in reverse order even when a
    /// check throws.
    /// </summary>
    private double CurrentVolume()
    {
        object? doc = null, part = null, raw = null;
        try
        {
            doc = _session.Kompas.ActiveDocument3D();
            if (doc is not ksDocument3D doc3) throw new InvalidOperationException("Нет активного 3D-документа (API5).");
            part = doc3.GetPart((int)Part_Type.pTop_Part);
            if (part is not ksPart part5) throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
            raw = part5.CalcMassInertiaProperties(17u);
            return raw is ksMassInertiaParam m ? m.v : 0;
        }
        finally
        {
            ComHelper.Release(raw);
            ComHelper.Release(part);
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// Gives a per-result hint that is appended to the `Update` failure message, with a generic
    /// size hint for other results.
    /// </summary>
    private static string Explain(PrimitiveResult result)
    {
        return result switch
        {
            PrimitiveResult.Subtract => "вычитание не пересекает ни одно тело или удалило бы его целиком?",
            PrimitiveResult.Union => "объединять не с чем — примитив не касается существующих тел?",
            PrimitiveResult.Intersect => "пересечение пустое?",
            _ => "нулевые или несовместимые размеры?",
        };
    }
}
