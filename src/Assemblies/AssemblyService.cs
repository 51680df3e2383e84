/*
 * Works on the active KOMPAS assembly through COM. It inserts and places components, adds mates
 * between faces or datum objects, converts points between component and assembly coordinates,
 * checks two components for interference, fixes components and deletes components or mates. The
 * public async methods send their work through the dispatcher's InvokeAsync to a synchronous core
 * method. Each core method gets the assembly's top part from RequireActiveAssembly and releases
 * the COM objects it acquired in finally blocks. The mate and interference paths read the active
 * document's reference once and check it again whenever they reach the assembly, so a switched tab
 * throws instead of mixing objects from two assemblies. Faces are found by points in assembly
 * space, filtered by the references of the component that should own them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Query;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using KompasAPI7;

namespace Kompas.Mcp.Core.Assemblies;

/// <summary>Сборочный слой: вставка компонента, сопряжения, перевод точек между ними.</summary>
[SupportedOSPlatform("windows")]
public sealed partial class AssemblyService(KompasSession session, KompasDispatcher dispatcher)
{
    /// <summary>
    /// Regime value assigned to every collision object that CollisionCheck creates.
    /// </summary>
    private const ksCollisionRegimeEnum CollisionRegime = (ksCollisionRegimeEnum)1;

    /// <summary>
    /// Supplies Application.ActiveDocument to every core method and is passed to PartLocator; a
    /// null session fails at construction, not at first use.
    /// </summary>
    private readonly KompasSession _session = session ?? throw new ArgumentNullException(nameof(session));
    private readonly KompasDispatcher _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

    /// <summary>
    /// Вставляет компонент из файла в активную сборку: позиция <paramref name="x"/>
    /// (<paramref name="y"/>, <paramref name="z"/>) мм и поворот
    /// (<paramref name="rx"/>, <paramref name="ry"/>, <paramref name="rz"/>) в градусах;
    /// <paramref name="embodiment"/> — полное обозначение исполнения либо
    /// его индекс в базе изделия.
    /// Сборка перестраивается
    /// после вставки.
    /// </summary>
    public Task<AddedComponent> AddComponentAsync(string filePath, double x, double y, double z,
        double rx = 0, double ry = 0, double rz = 0, string? embodiment = null, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => AddComponentCore(filePath, x, y, z, rx, ry, rz, embodiment), ct);

    /// <summary>
    /// Validates the path and numbers before any COM call. It remembers the component count before
    /// insertion so that RollbackInsertion can remove whatever was added beyond it, and it reports
    /// the new component's index as the last position in Parts.
    /// </summary>
    private AddedComponent AddComponentCore(string filePath, double x, double y, double z,
        double rx, double ry, double rz, string? embodiment = null)
    {
        // The normalized path is used for the existence check, the insertion and the error
        // messages alike.
        var normalized = AssemblyValidation.NormalizeComponentPath(filePath);
        AssemblyValidation.RequireFinitePosition(x, y, z);
        AssemblyValidation.RequireFiniteRotation(rx, ry, rz);

        // Checked before the assembly is touched, so a missing source file fails without any
        // change to the model.
        if (!File.Exists(normalized))
            throw new FileNotFoundException("Файл компонента не найден: " + normalized, normalized);

        IPart7? top = null;
        object? parts = null;
        object? inserted = null;
        try
        {
            top = RequireActiveAssembly();
            parts = top.Parts ?? throw new InvalidOperationException(
                "Не удалось получить коллекцию компонентов сборки (Parts).");
            var partsTyped = (IParts7)parts;
            // Baseline for RollbackInsertion, which deletes trailing components until Count drops
            // back to this value.
            var before = partsTyped.Count;

            // Without an embodiment the plain AddFromFile call is used; with one, the
            // insert-parameters route in AddWithEmbodiment selects the embodiment.
            inserted = embodiment is null
                ? partsTyped.AddFromFile(normalized, true, true)
                : AddWithEmbodiment(partsTyped, normalized, embodiment);

            // A result that is not an IPart7 may still have added something, so the count is
            // rolled back before throwing.
            if (inserted is not IPart7 addedPart)
            {
                RollbackInsertion(top, partsTyped, before);
                throw new InvalidOperationException(
                    "Не удалось вставить компонент из файла (AddFromFile вернул null или не IPart7): " + normalized);
            }

            // Any failure after a successful insertion (a substituted embodiment, placement,
            // rebuild) removes the component again and then rethrows the original exception.
            try
            {
                // Runs before placement, so a base embodiment inserted in place of the requested
                // one is removed instead of being positioned.
                if (embodiment is not null) EnsureRequestedEmbodiment(addedPart, embodiment);
                PlaceComponent(addedPart, x, y, z, rx, ry, rz);
                // Called after PlaceComponent has rotated and moved the placement object, and
                // before the rebuild.
                addedPart.UpdatePlacement(true);

                if (!top.RebuildModel(true))
                    throw new InvalidOperationException(
                        "RebuildModel вернул FALSE — сборка не перестроена после вставки компонента.");

                // The index assumes the new component is appended last: with 3 components before
                // insertion, Count becomes 4 and Index is 3.
                return new AddedComponent
                {
                    Index = partsTyped.Count - 1,
                    Name = ComHelper.SafeStr(() => addedPart.Name),
                    Marking = ComHelper.SafeStr(() => addedPart.Marking),
                };
            }
            catch
            {
                RollbackInsertion(top, partsTyped, before);
                throw;
            }
        }
        finally
        {
            // Released on success too, because the result carries only an index and two strings
            // read from the part.
            ComHelper.Release(inserted);
            ComHelper.Release(parts);
            ComHelper.Release(top);
        }
    }

    /// <summary>
    /// Вставка по обозначению исполнения:
    /// <paramref name="embodiment"/> — полное обозначение или
    /// индекс строки в базе изделия. Путь —
    /// <c>AddFromFileWithParam</c> с <c>ksInsertPartParameters.Embodiment</c>.
    /// </summary>
    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility",
        Justification = "Сервис регистрирует только Windows-специализированные реализации.")]
    private object AddWithEmbodiment(IParts7 parts, string path, string embodiment)
    {
        // Builds insert parameters from the active document and inserts through
        // AddFromFileWithParam. The embodiment is passed either as a numeric index or as the
        // designation string.
        object? doc = null;
        object? insertRaw = null;
        try
        {
            // The insert-parameters object is obtained only through IKompasDocument1.GetInterface;
            // a document without that interface throws.
            doc = _session.Application.ActiveDocument
                  ?? throw new InvalidOperationException("Нет активного документа.");
            var document = doc as IKompasDocument1
                           ?? throw new InvalidOperationException(
                               "Эта редакция КОМПАС не отдаёт IKompasDocument1 — выбрать исполнение при вставке нечем.");
            insertRaw = document.GetInterface(KompasAPIObjectTypeEnum.ksObjectInsertPartParameters);
            var insert = insertRaw as IInsertPartParameters
                         ?? throw new InvalidOperationException(
                             "Не удалось получить параметры вставки (ksObjectInsertPartParameters).");

            // NumberStyles.None accepts digits only, with no sign and no spaces. After Trim, " 3 "
            // becomes index 3, while "-01" or "A2" stay strings and are treated as designations.
            var value = embodiment.Trim();
            insert.Embodiment = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var index)
                ? index
                : value;
            // The second argument is null, and the interface is cast to the InsertPartParameters
            // coclass type that the method signature requires.
            return parts.AddFromFileWithParam(path, null, (InsertPartParameters)insert, true);
        }
        finally
        {
            // Both COM objects are released whether or not the insertion succeeded. The inserted
            // part returned to the caller is a separate object.
            ComHelper.Release(insertRaw);
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// Only designation requests are verified: null or blank input, numeric indices and an empty
    /// marking all pass. A match means the marking equals the request or ends with it, ignoring
    /// case. With request "01": marking "ABC-01" passes, while marking "ABC" throws and suggests
    /// "ABC-01". A request of "-01" gets no second dash in the suggestion.
    /// </summary>
    private static void EnsureRequestedEmbodiment(IPart7 part, string? embodiment)
    {
        if (string.IsNullOrWhiteSpace(embodiment))
            return;

        var requested = embodiment.Trim();
        // An index cannot be compared with the marking text, so numeric requests are accepted
        // without a check.
        if (int.TryParse(requested, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            return;

        var marking = ComHelper.SafeStr(() => part.Marking).Trim();
        // An unreadable or empty marking gives nothing to compare, so the insertion is accepted.
        if (marking.Length == 0)
            return;

        if (string.Equals(marking, requested, StringComparison.OrdinalIgnoreCase)
            || marking.EndsWith(requested, StringComparison.OrdinalIgnoreCase))
            return;

        throw new InvalidOperationException(
            $"Просили исполнение «{requested}», а вставилось «{marking}» — КОМПАС подменил его базовым "
            + "вместо отказа. Обозначение исполнения при вставке нужно ПОЛНОЕ: «"
            + marking + (requested.StartsWith('-') ? requested : "-" + requested)
            + "» — либо укажите индекс исполнения (describe_model(sections=embodiments) на самом файле-источнике).");
    }

    private static void PlaceComponent(IPart7 part, double x, double y, double z, double rx, double ry, double rz)
    {
        object? placement = null;
        try
        {
            // A null placement, or one that is not an IPlacement3D, throws before any rotation is
            // applied. The placement object is released in finally on every path.
            placement = part.Placement
                        ?? throw new InvalidOperationException("Не удалось получить Placement компонента.");
            if (placement is not IPlacement3D placement3D)
                throw new InvalidOperationException("Placement компонента не приводится к IPlacement3D.");

            // Rotations are applied first, about the assembly axes through the world origin in the
            // order Z, Y, X, which gives R = Rx·Ry·Rz, the order PlacementAngles reads back; the origin
            // is set after them, so a rotation does not carry the component away from (x, y, z).
            RotateAbout(placement3D, 0, 0, 1, rz, "rz");
            RotateAbout(placement3D, 0, 1, 0, ry, "ry");
            RotateAbout(placement3D, 1, 0, 0, rx, "rx");

            // A FALSE here throws into AddComponentCore's inner catch, which removes the already
            // rotated component.
            if (!placement3D.SetOrigin(x, y, z))
                throw new InvalidOperationException(
                    "SetOrigin вернул FALSE — не удалось задать положение компонента.");
        }
        finally
        {
            ComHelper.Release(placement);
        }
    }

    /// <summary>
    /// Rotates about an axis through the world origin with direction (ax, ay, az); paramName
    /// appears only in the error message. A zero angle makes no call, so rz = 90 becomes Rotate(0,
    /// 0, 0, 0, 0, 1, 90) and rz = 0 leaves the placement untouched.
    /// </summary>
    private static void RotateAbout(IPlacement3D placement, double ax, double ay, double az, double degrees, string paramName)
    {
        if (degrees == 0)
            return;

        if (!placement.Rotate(0, 0, 0, ax, ay, az, degrees))
            throw new InvalidOperationException(
                $"Rotate вернул FALSE — не удалось повернуть компонент на {paramName}={degrees}°.");
    }

    /// <summary>
    /// Point overload: each point becomes a MateSide at that location, optionally tied to a
    /// component index that limits the face search. It then delegates to the side-based overload.
    /// </summary>
    public Task<AddedMate> AddMateAsync(MateType type, double x1, double y1, double z1, double x2, double y2, double z2,
        double value, MateAlignment alignment = MateAlignment.Closest, int? expectComponent1 = null,
        int? expectComponent2 = null, CancellationToken ct = default)
        => AddMateAsync(type,
            MateSide.AtPoint(x1, y1, z1) with { ComponentIndex = expectComponent1 },
            MateSide.AtPoint(x2, y2, z2) with { ComponentIndex = expectComponent2 },
            value, alignment, ct);

    public Task<AddedMate> AddMateAsync(MateType type, MateSide side1, MateSide side2, double value,
        MateAlignment alignment = MateAlignment.Closest, CancellationToken ct = default)
    {
        // Null sides are rejected on the calling thread, before any work is queued on the
        // dispatcher.
        ArgumentNullException.ThrowIfNull(side1);
        ArgumentNullException.ThrowIfNull(side2);
        return _dispatcher.InvokeAsync(() => AddMateCore(type, side1, side2, value, alignment), ct);
    }

    /// <summary>
    /// Resolves both sides to points or datums. It then finds a datum object or a face for each
    /// side, checks faces addressed by index against their expected area, and refuses pairs on one
    /// component. After that it creates the mate, sets base objects, alignment and value, and
    /// requires Update, RebuildModel and Valid to succeed in that order. Any failure after the mate
    /// exists deletes it again.
    /// </summary>
    private AddedMate AddMateCore(MateType type, MateSide side1, MateSide side2, double value, MateAlignment alignment)
    {
        // The value is checked against the mate type before any COM access.
        AssemblyValidation.RequireMateValue(type, value);
        // One document reference is captured and passed to both ResolveSide calls and to
        // RequireActiveAssembly, so the face points and the mate all come from the same assembly.
        var docRef = ActiveDocumentReference();
        var resolved1 = ResolveSide(side1, "1", docRef);
        var resolved2 = ResolveSide(side2, "2", docRef);
        var expect1 = side1.ComponentIndex;
        var expect2 = side2.ComponentIndex;

        IPart7? top = null;
        object? parts = null;
        IFace? face1 = null;
        IFace? face2 = null;
        object? datum1 = null;
        object? datum2 = null;
        object? mates = null;
        IMateConstraint3D? mate = null;
        try
        {
            top = RequireActiveAssembly(docRef);
            parts = top.Parts;
            // A soft cast that may yield null. DatumObject and ComponentReference throw only when
            // a side actually names a component index.
            var partsTyped = parts as IParts7;

            // Datum sides take the owner's default object. Face sides search at the resolved
            // point, limited to the expected component's references when one was given.
            datum1 = resolved1.ByDatum ? DatumObject(top, partsTyped, resolved1) : null;
            datum2 = resolved2.ByDatum ? DatumObject(top, partsTyped, resolved2) : null;
            if (!resolved1.ByDatum)
                face1 = FindFaceInAssembly(top, resolved1.X, resolved1.Y, resolved1.Z, ComponentReference(partsTyped, expect1));
            if (!resolved2.ByDatum)
                face2 = FindFaceInAssembly(top, resolved2.X, resolved2.Y, resolved2.Z, ComponentReference(partsTyped, expect2));

            // A face found at an indexed side's point whose area differs from the expected one is
            // released and nulled here. The returned area then feeds the error text.
            var wrongArea1 = VerifyAddressedFace(ref face1, resolved1);
            var wrongArea2 = VerifyAddressedFace(ref face2, resolved2);
            var info1 = face1 is null ? null : DescribeFace(partsTyped, face1);
            var info2 = face2 is null ? null : DescribeFace(partsTyped, face2);

            // Either side having neither a datum nor a face aborts before a mate is created, with
            // both sides described in the message.
            if ((face1 is null && datum1 is null) || (face2 is null && datum2 is null))
                throw new InvalidOperationException(
                    "Объект найден не по обеим сторонам. Сторона 1: "
                    + DescribeSide(resolved1, info1, resolved1.X, resolved1.Y, resolved1.Z, wrongArea1)
                    + "; сторона 2: "
                    + DescribeSide(resolved2, info2, resolved2.X, resolved2.Y, resolved2.Z, wrongArea2) + ".");

            // Faces found on the same component are rejected, since a mate has to join two
            // different components.
            if (info1 is not null && info2 is not null && info1.SameComponentAs(info2))
                throw new InvalidOperationException(
                    "Обе точки попали в ОДИН компонент (" + info1.Describe()
                    + ") — сопряжение накладывается между РАЗНЫМИ компонентами. Разведите точки по разным компонентам (describe_model sections=components).");

            // Datum sides have no face info, so their owners are compared separately through the
            // requested component indices.
            AssemblyValidation.RequireDistinctDatumOwners(
                resolved1.ByDatum, resolved1.ComponentIndex, resolved2.ByDatum, resolved2.ComponentIndex);

            mates = top.MateConstraints ?? throw new InvalidOperationException(
                "Не удалось получить коллекцию сопряжений сборки (MateConstraints).");
            var matesTyped = (IMateConstraints3D)mates;

            mate = matesTyped.Add(Mates.ToConstraintType(type))
                   ?? throw new InvalidOperationException(
                       $"MateConstraints.Add вернул null для типа '{type}'. {Pair(info1, info2)}");
            // The null-forgiving operator rests on the check above: each side holds a datum or a
            // face. A datum side never has a face, so the datum takes precedence.
            mate.BaseObject1 = (IModelObject)(datum1 ?? face1)!;
            mate.BaseObject2 = (IModelObject)(datum2 ?? face2)!;
            // Alignment is written only when it differs from the enum's default value, leaving the
            // mate's own alignment otherwise.
            if (alignment != default)
                mate.Alignment = Mates.ToAlignmentEnum(alignment);
            // Types without a numeric parameter never get ParamValue, so their value argument is
            // ignored here.
            if (Mates.RequiresValue(type))
                mate.ParamValue = Mates.ToParamValue(type, value);

            // Update, RebuildModel and Valid are checked in this order. Each FALSE throws into the
            // catch below, which removes the half-built mate.
            if (!mate.Update())
                throw new InvalidOperationException(
                    $"Update сопряжения '{type}' вернул FALSE — связь не наложена (несовместимые грани "
                    + $"или недостижимое значение). {Pair(info1, info2)}");

            if (!top.RebuildModel(true))
                throw new InvalidOperationException(
                    $"RebuildModel вернул FALSE — сборка не перестроена после сопряжения '{type}'. {Pair(info1, info2)}");

            if (!mate.Valid)
                throw new InvalidOperationException(
                    $"Сопряжение '{type}' построено, но вырождено (Valid=false) — грани несовместимы с этим "
                    + $"типом либо связь противоречит уже наложенным. {Pair(info1, info2)}");

            // Valid is reported as true because reaching this point required mate.Valid to hold.
            return new AddedMate
            {
                Type = type,
                Valid = true,
                Index = IndexOfMate(matesTyped, mate),
                Face1 = info1,
                Face2 = info2,
                Side1 = SideText(resolved1, info1),
                Side2 = SideText(resolved2, info2),
            };
        }
        catch
        {
            // If the mate was already added, its tree node is deleted and the model rebuilt.
            // Errors during this cleanup are swallowed so that the original exception is the one
            // rethrown.
            if (mate is not null)
            {
                object? owner = null;
                try
                {
                    try
                    {
                        owner = mate.Owner;
                        (owner as IFeature7)?.Delete();
                        top?.RebuildModel(true);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    ComHelper.Release(owner);
                }
            }
            throw;
        }
        finally
        {
            // Released after the catch has run, so the cleanup above can still use mate and top.
            ComHelper.Release(mate);
            ComHelper.Release(mates);
            ComHelper.Release(face1);
            ComHelper.Release(face2);
            ComHelper.Release(datum1);
            ComHelper.Release(datum2);
            ComHelper.Release(parts);
            ComHelper.Release(top);
        }
    }

    /// <summary>
    /// Turns a side into one of three forms. A datum side is passed through. A point side is
    /// checked for finite coordinates. A face-index side, which needs a component index, is
    /// converted to a world point through FacePointInWorldCore, and its expected area and on-face
    /// flag are kept for VerifyAddressedFace and DescribeSide.
    /// </summary>
    private ResolvedSide ResolveSide(MateSide side, string which, int expectedDocRef)
    {
        if (side.ByDatum)
            return new ResolvedSide { Which = which, ComponentIndex = side.ComponentIndex, Datum = side.Datum };

        if (!side.ByFaceIndex)
        {
            AssemblyValidation.RequireFinitePosition(side.X, side.Y, side.Z);
            return new ResolvedSide
            {
                Which = which, X = side.X, Y = side.Y, Z = side.Z, ComponentIndex = side.ComponentIndex,
            };
        }

        // Face indices count faces inside one component, so an index without a component cannot be
        // resolved.
        if (!side.ComponentIndex.HasValue)
            throw new ArgumentException(
                "Грань " + which
                + " задана индексом без компонента: индексы граней нумеруются ВНУТРИ компонента (describe_model sections=components).");

        var componentIndex = side.ComponentIndex.Value;
        var faceIndex = side.FaceIndex!.Value;
        // The expected document reference travels along, so converting this side fails if the
        // active tab changed since the mate call began.
        var (point, address) = FacePointInWorldCore(componentIndex, faceIndex, expectedDocRef);
        return new ResolvedSide
        {
            Which = which,
            X = point.X,
            Y = point.Y,
            Z = point.Z,
            ComponentIndex = componentIndex,
            FaceIndex = faceIndex,
            ExpectedArea = address.Area,
            PointOnFace = address.OnFace,
        };
    }

    /// <summary>
    /// The default datum object belongs to the assembly top part when no component index is given,
    /// or to the indexed component otherwise. With an assembly of 2 components, index 2 or -1
    /// throws an ArgumentException that names the count. The returned datum is owned by the caller;
    /// the component object is released here.
    /// </summary>
    private static object DatumObject(IPart7 top, IParts7? parts, ResolvedSide side)
    {
        var datum = side.Datum!.Value;
        var type = DatumType(datum);
        var owner = top;
        object? component = null;
        try
        {
            if (side.ComponentIndex is int index)
            {
                if (parts is null)
                    throw new InvalidOperationException("Не удалось получить коллекцию компонентов сборки.");

                int count;
                try
                {
                    count = parts.Count;
                }
                catch
                {
                    // An unreadable Count is treated as zero, so any index is then rejected as out
                    // of range.
                    count = 0;
                }

                if (index < 0 || index >= count)
                    throw new ArgumentException(
                        $"Компонента с индексом {index} нет: в сборке их {count}. "
                        + "Индексы — из describe_model(sections=components).");

                component = parts.Part[index];
                owner = component as IPart7
                        ?? throw new InvalidOperationException($"Компонент [{index}] не приводится к IPart7.");
            }

            // A null default object for this datum type throws with the owner's description.
            return ComHelper.SafeObj<IModelObject>(() => owner.DefaultObject[type])
                   ?? throw new InvalidOperationException(
                       $"У {SideOwner(side)} нет объекта «{MateDatums.Describe(datum)}» — КОМПАС его не отдал.");
        }
        finally
        {
            ComHelper.Release(component);
        }
    }

    private static ksObj3dTypeEnum DatumType(MateDatum datum) => MateDatums.ToKsObj3dType(datum);

    private static string SideOwner(ResolvedSide side)
        => side.ComponentIndex is int index ? $"компонента [{index}]" : "сборки";

    /// <summary>
    /// Returns 0 when there is nothing to verify (no face, or a side without an expected area) or
    /// when FaceAddress.AreaMatches accepts the found area. Otherwise it releases the face, sets
    /// the caller's variable to null through ref and returns the actual area. Example: expected 100
    /// mm² and found 40 mm² returns 40 and leaves face null. The local copy exists because a ref
    /// parameter cannot be captured by the lambda.
    /// </summary>
    private static double VerifyAddressedFace(ref IFace? face, ResolvedSide side)
    {
        if (face is null || side.ExpectedArea is not double expectedArea)
            return 0;

        var found = face;
        var actualArea = ComHelper.SafeNum(() => found.GetArea(ksLengthUnitsEnum.ksLUnMM));
        var address = new FaceAddress
        {
            Index = side.FaceIndex ?? -1,
            X = side.X,
            Y = side.Y,
            Z = side.Z,
            Area = expectedArea,
            OnFace = side.PointOnFace,
        };
        if (address.AreaMatches(actualArea))
            return 0;

        ComHelper.Release(face);
        face = null;
        return actualArea;
    }

    /// <summary>
    /// Builds one side's part of the failure message, checked in this order: datum, face found with
    /// no area conflict, point side, area conflict, point not on the face, and covered face.
    /// </summary>
    private static string DescribeSide(ResolvedSide side, MateFaceInfo? found, double x, double y, double z, double wrongArea)
    {
        if (side.ByDatum)
            return MateDatums.Describe(side.Datum!.Value) + " " + SideOwner(side) + " — объект не получен";

        var point = "точка (" + Pt(x, y, z) + ")";
        if (found is not null && wrongArea <= 0)
            return point + " → " + found.Describe();

        // Point-addressed sides: the message tells whether the search was limited to a component
        // and how to pick a point that lies on a face.
        if (side.FaceIndex is not int faceIndex)
        {
            var missing = side.ComponentIndex is int componentIndex
                ? $"грань компонента [{componentIndex}] не найдена (в этой точке его граней нет)"
                : "грань не найдена";
            return point + " → " + missing
                   + ". Точка должна лежать НА грани: возьмите list_faces(...) и подставьте pointOnFace (не center — у кольцевой грани он лежит в отверстии), либо адресуйте грань парой faceIndex+componentIndex.";
        }

        var face = $"грань [{faceIndex}] компонента [{side.ComponentIndex}]";
        // wrongArea comes from VerifyAddressedFace and is positive only when a face of the right
        // component was found but had another area.
        if (wrongArea > 0)
            return $"{point} → в этой точке нашлась ДРУГАЯ грань того же компонента (площадь {Num(wrongArea)} мм² вместо {Num(side.ExpectedArea ?? 0)} мм² у {face}) — "
                   + "вероятно, её заслоняет соседняя грань; выберите другую грань или задайте точку явно.";

        // PointOnFace false means the resolved point may lie outside the face, so the failed
        // search is explained by that rather than by covering.
        if (!side.PointOnFace)
            return point + " — " + face
                   + " не отдала точку триангуляции, и середина её параметрической области лежит ВНЕ самой грани (так бывает у кольцевых и вогнутых граней). Адресуйте эту грань точкой: list_faces(component=…) → pointOnFace.";

        // Remaining case: the point lies on the indexed face, yet the search at that point found
        // no face of this component.
        return point + " лежит НА " + face
               + ", но в сборке в этой точке грань этого компонента не найдена — скорее всего, она закрыта другим компонентом (переставьте компонент или сопрягайте по открытой грани).";
    }

    /// <summary>
    /// Returns 0 whenever the document is absent, is not an IKompasDocument, or its Reference
    /// cannot be read. Callers treat 0 as "unknown" and skip every same-document check.
    /// </summary>
    private int ActiveDocumentReference()
    {
        object? doc = null;
        try
        {
            doc = _session.Application.ActiveDocument;
            if (doc is not IKompasDocument document)
                return 0;

            try
            {
                return document.Reference;
            }
            catch
            {
                return 0;
            }
        }
        catch
        {
            return 0;
        }
        finally
        {
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// Public form without an expected document, so only the reference of the part that was found
    /// is used for the conversion.
    /// </summary>
    public Task<(double, double, double)> FacePointInWorldAsync(int componentIndex, int faceIndex, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => FacePointInWorldCore(componentIndex, faceIndex).Point, ct);

    /// <summary>
    /// Looks up the component with its document reference and computes the address point of one
    /// face in component space. It then converts that point to assembly space. If an expected
    /// reference is given, the conversion is checked against it; otherwise the part's own reference
    /// is used. Example: expected 0 and part reference 17 makes ToWorld require document 17.
    /// </summary>
    private ((double X, double Y, double Z) Point, FaceAddress Address) FacePointInWorldCore(
        int componentIndex, int faceIndex, int expectedDocRef = 0)
    {
        if (faceIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(faceIndex), $"Индекс грани {faceIndex} отрицателен.");

        var (part, docRef) = PartLocator.GetWithDocRef(_session, componentIndex);
        try
        {
            // Throws only when both references are known and differ; either side being 0 skips the
            // check.
            if (expectedDocRef != 0 && docRef != 0 && docRef != expectedDocRef)
                throw new InvalidOperationException(
                    "Активный документ сменился во время наложения сопряжения — стороны достались бы разным сборкам. Повторите вызов (в общем экземпляре КОМПАС вкладку мог переключить человек; изолироваться позволяет kompas_connect(instance=\"private\")).");

            // A one-element index list yields exactly one address, which holds the point, the face
            // area and the on-face flag.
            var address = ModelInspectionService.FaceAddressPoints(part, [faceIndex])[0];
            var world = ToWorld(componentIndex, address.X, address.Y, address.Z,
                expectedDocRef != 0 ? expectedDocRef : docRef);
            return (world, address);
        }
        finally
        {
            ComHelper.Release(part);
        }
    }

    /// <summary>
    /// Coordinates are checked before dispatch. Conversion to world coordinates passes 0, so it
    /// makes no document check; conversion to local coordinates goes through ToLocalCore.
    /// </summary>
    public Task<(double, double, double)> TransformPointAsync(int componentIndex, double x, double y, double z,
        bool toWorld, CancellationToken ct = default)
    {
        AssemblyValidation.RequireFinitePosition(x, y, z);
        return _dispatcher.InvokeAsync(
            () => toWorld ? ToWorld(componentIndex, x, y, z, 0) : ToLocalCore(componentIndex, x, y, z), ct);
    }

    /// <summary>
    /// Subtracts the component origin from the world point and projects the difference onto the
    /// component's X, Y and Z axis vectors with dot products. Example: origin (10, 0, 0), X axis
    /// (0, 1, 0), Y axis (-1, 0, 0), Z axis (0, 0, 1) and world point (10, 5, 0) give offset (0, 5,
    /// 0) and local point (5, 0, 0).
    /// </summary>
    private (double X, double Y, double Z) ToLocalCore(int componentIndex, double x, double y, double z)
    {
        IPart7? top = null;
        object? parts = null;
        object? component = null;
        object? placement = null;
        try
        {
            top = RequireActiveAssembly();
            parts = top.Parts ?? throw new InvalidOperationException(
                "Не удалось получить коллекцию компонентов сборки (Parts).");
            var partsTyped = (IParts7)parts;
            AssemblyValidation.RequireIndexInRange(componentIndex, partsTyped.Count, "компонента", "componentIndex");

            component = partsTyped.Part[componentIndex];
            if (component is not IPart7 part)
                throw new InvalidOperationException($"Компонент [{componentIndex}] недоступен как IPart7.");

            placement = part.Placement ?? throw new InvalidOperationException(
                $"У компонента [{componentIndex}] недоступен Placement.");
            if (placement is not IPlacement3D placement3D)
                throw new InvalidOperationException("Placement компонента не приводится к IPlacement3D.");

            if (!placement3D.GetOrigin(out var originX, out var originY, out var originZ))
                throw new InvalidOperationException(
                    $"GetOrigin вернул FALSE — положение компонента [{componentIndex}] не прочитано.");

            // All three axes are read before any arithmetic, so an unreadable axis throws without
            // returning a partial result.
            var axisX = AxisOf(placement3D, ksObj3dTypeEnum.o3d_axisOX, componentIndex, "X");
            var axisY = AxisOf(placement3D, ksObj3dTypeEnum.o3d_axisOY, componentIndex, "Y");
            var axisZ = AxisOf(placement3D, ksObj3dTypeEnum.o3d_axisOZ, componentIndex, "Z");

            var dx = x - originX;
            var dy = y - originY;
            var dz = z - originZ;
            return (
                dx * axisX.Item1 + dy * axisX.Item2 + dz * axisX.Item3,
                dx * axisY.Item1 + dy * axisY.Item2 + dz * axisY.Item3,
                dx * axisZ.Item1 + dy * axisZ.Item2 + dz * axisZ.Item3);
        }
        finally
        {
            ComHelper.Release(placement);
            ComHelper.Release(component);
            ComHelper.Release(parts);
            ComHelper.Release(top);
        }
    }

    /// <summary>
    /// Reads one axis direction of the placement as a vector in assembly coordinates and throws
    /// with the axis name when GetVector returns FALSE.
    /// </summary>
    private static (double, double, double) AxisOf(IPlacement3D placement, ksObj3dTypeEnum axis, int componentIndex, string name)
    {
        if (!placement.GetVector(axis, out var vx, out var vy, out var vz))
            throw new InvalidOperationException(
                $"GetVector вернул FALSE — ось {name} компонента [{componentIndex}] не прочитана, "
                + "перевести точку в его систему нечем.");
        return (vx, vy, vz);
    }

    /// <summary>
    /// The assembly top part converts the point in place through its ref arguments. The component
    /// is cast to the Part7 coclass because TransformPoint takes that type. x, y and z are this
    /// method's own parameters, so returning them returns the converted values.
    /// </summary>
    private (double X, double Y, double Z) ToWorld(int componentIndex, double x, double y, double z, int expectedDocRef)
    {
        IPart7? top = null;
        object? parts = null;
        object? component = null;
        try
        {
            top = RequireActiveAssembly(expectedDocRef);
            parts = top.Parts ?? throw new InvalidOperationException(
                "Не удалось получить коллекцию компонентов сборки (Parts).");
            var partsTyped = (IParts7)parts;
            AssemblyValidation.RequireIndexInRange(componentIndex, partsTyped.Count, "компонента", "componentIndex");

            component = partsTyped.Part[componentIndex];
            var part = component as Part7
                       ?? throw new InvalidOperationException($"Компонент [{componentIndex}] недоступен как Part7.");

            if (!top.TransformPoint(ref x, ref y, ref z, part))
                throw new InvalidOperationException(
                    $"TransformPoint вернул FALSE — не удалось перевести точку компонента [{componentIndex}] "
                    + "в мировые координаты сборки.");

            return (x, y, z);
        }
        finally
        {
            ComHelper.Release(component);
            ComHelper.Release(parts);
            ComHelper.Release(top);
        }
    }

    public Task<InterferenceResult> CheckInterferenceAsync(int componentIndex1, int componentIndex2,
        double? gap = null, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => CheckInterferenceCore(componentIndex1, componentIndex2, gap), ct);

    /// <summary>
    /// Rejects equal indices and out-of-range indices, then tries the collision API when the
    /// running KOMPAS exposes it. If that path is absent, throws one of four exception types or
    /// returns null, the code falls back to comparing solid bodies pair by pair. Every COM object
    /// fetched by the helpers goes into one list, released in reverse order at the end.
    /// </summary>
    private InterferenceResult CheckInterferenceCore(int index1, int index2, double? gap)
    {
        AssemblyValidation.RequireDistinctComponents(index1, index2);
        var docRef = ActiveDocumentReference();
        IPart7? top = null;
        object? parts = null;
        // Helpers append what they acquire here instead of releasing it, so the faces, bodies and
        // parts they return stay valid until this method's finally.
        var com = new List<object>();
        try
        {
            top = RequireActiveAssembly(docRef);
            parts = top.Parts ?? throw new InvalidOperationException(
                "Не удалось получить коллекцию компонентов сборки (Parts).");
            var partsTyped = (IParts7)parts;
            AssemblyValidation.RequireIndexInRange(index1, partsTyped.Count, "компонента", "componentIndex1");
            AssemblyValidation.RequireIndexInRange(index2, partsTyped.Count, "компонента", "componentIndex2");

            var (part1, name1) = ComponentAt(partsTyped, index1, com);
            var (part2, name2) = ComponentAt(partsTyped, index2, com);

            // Probes by type and member name, so a KOMPAS without these interfaces skips straight
            // to the body comparison.
            if (KompasCapabilities.HasType("KompasAPI7.ICollisions")
                && KompasCapabilities.HasMember("KompasAPI7.IMeasurementContainer", "Collisions"))
            {
                // Stays null when CollisionCheck returns null or throws TypeLoadException,
                // MissingMemberException, InvalidCastException or COMException. Any other
                // exception propagates.
                InterferenceResult? collisionResult = null;
                try
                {
                    // Both BodyCount calls run before CollisionCheck starts. They count bodies
                    // through the API5 collection, independently of the collision result.
                    collisionResult = CollisionCheck(top, part1, part2, index1, index2, name1, name2, gap,
                        BodyCount(index1, com), BodyCount(index2, com));
                }
                catch (TypeLoadException)
                {
                }
                catch (MissingMemberException)
                {
                }
                catch (InvalidCastException)
                {
                }
                catch (COMException)
                {
                }

                if (collisionResult is not null)
                    return collisionResult;
            }

            // Fallback path: bodies are collected through faces found at assembly points, so the
            // document check is repeated inside BodiesOf.
            var bodies1 = BodiesOf(top, part1, index1, docRef, com);
            var bodies2 = BodiesOf(top, part2, index2, docRef, com);
            if (bodies1.Count == 0 || bodies2.Count == 0)
                throw new InvalidOperationException(
                    $"Не удалось получить тела компонентов ('{name1}' [{index1}]: {bodies1.Count}, "
                    + $"'{name2}' [{index2}]: {bodies2.Count}). Тело достаётся через свою грань, а грань "
                    + "ищется по точке в сборке: полностью закрытый другими компонентами компонент так не проверить.");

            var interpenetrates = false;
            var touches = false;
            // Each pair is first checked without tangency. Only if that check is false, a
            // tangent-inclusive check marks touching. With 2 and 3 bodies, 6 pairs are checked and
            // BodyPairs is 6. Touches can be true together with Interpenetrates when different
            // pairs disagree.
            foreach (var body1 in bodies1)
            {
                foreach (var body2 in bodies2)
                {
                    if (Intersects(body1, body2, false))
                        interpenetrates = true;
                    else if (Intersects(body1, body2, true))
                        touches = true;
                }
            }

            return new InterferenceResult
            {
                Component1 = index1,
                Component2 = index2,
                Name1 = name1,
                Name2 = name2,
                Interpenetrates = interpenetrates,
                Touches = touches,
                BodyPairs = bodies1.Count * bodies2.Count,
                Bodies1 = bodies1.Count,
                Bodies2 = bodies2.Count,
                Source = "IBody7.CheckIntersectionWithBody",
            };
        }
        finally
        {
            // Reverse order releases objects acquired later (bodies, faces) before the parts they
            // came from.
            for (var i = com.Count - 1; i >= 0; i--)
                ComHelper.Release(com[i]);
            ComHelper.Release(parts);
            ComHelper.Release(top);
        }
    }

    /// <summary>
    /// Out-of-line, so the collision interface types are resolved only when this method is compiled
    /// at its call, inside the caller's try that catches TypeLoadException. Returns null whenever
    /// the container, collection, new collision, Update or result is unavailable, which sends the
    /// caller to the body fallback.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static InterferenceResult? CollisionCheck(IPart7 top, IPart7 part1, IPart7 part2, int index1, int index2,
        string name1, string name2, double? gap, int bodies1, int bodies2)
    {
        object? collisionsRaw = null;
        ICollision? collision = null;
        IFeature7? owner = null;
        try
        {
            if (top is not IMeasurementContainer container)
                return null;

            collisionsRaw = container.Collisions;
            if (collisionsRaw is not ICollisions collisions)
                return null;

            collision = collisions.Add();
            if (collision is null)
                return null;

            // Each side holds exactly one component, and every body of it is taken into the check.
            collision.Objects1 = new object[] { part1 };
            collision.Objects2 = new object[] { part2 };
            // Mode, per-component splitting and tangent detection are the same for every call;
            // only the gap settings depend on the input.
            collision.Regime = CollisionRegime;
            collision.AssemblyAsOneObject = false;
            collision.CheckTangent = true;
            // Gaps are checked only for a positive gap: 2 gives CheckGaps true and GapValue 2,
            // while null, 0 or -1 give false and 0.
            collision.CheckGaps = gap is > 0;
            collision.GapValue = gap is double gapValue && gapValue > 0 ? gapValue : 0;

            if (!collision.Update())
                return null;

            var result = collision.CalculateCollisions();
            if (result is null)
                return null;

            var interpenetrates = false;
            var touches = false;
            double? overlapVolume = null;
            double? clearance = null;
            (double, double, double)? clearancePoint1 = null;
            (double, double, double)? clearancePoint2 = null;

            // Each record with both gap points is a clearance candidate, and the smallest value is
            // kept. Otherwise a positive value counts as interpenetration and is added to the
            // overlap volume, and any other value counts as touching. Example: values 5 and 3 with
            // gap points, then 0.7 without them, give clearance 3, overlap 0.7 and interpenetrates
            // true.
            for (var i = 0; i < result.CollisionsCount; i++)
            {
                var collisionValue = result.CollisionValue[i];
                double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
                if (result.GetGapPoint(i, true, ref x1, ref y1, ref z1)
                    && result.GetGapPoint(i, false, ref x2, ref y2, ref z2))
                {
                    // The negated comparison also skips a NaN value once a clearance is held,
                    // because NaN < current is false.
                    if (clearance is double current && !(collisionValue < current))
                        continue;

                    clearance = collisionValue;
                    clearancePoint1 = (x1, y1, z1);
                    clearancePoint2 = (x2, y2, z2);
                }
                else if (collisionValue > 0)
                {
                    interpenetrates = true;
                    overlapVolume = (overlapVolume ?? 0) + collisionValue;
                }
                else
                {
                    touches = true;
                }
            }

            // Clearance and its points are reported only when neither interpenetration nor
            // touching was found; in the example above they become null.
            var intersecting = interpenetrates || touches;
            return new InterferenceResult
            {
                Component1 = index1,
                Component2 = index2,
                Name1 = name1,
                Name2 = name2,
                Interpenetrates = interpenetrates,
                Touches = touches,
                BodyPairs = bodies1 * bodies2,
                Bodies1 = bodies1,
                Bodies2 = bodies2,
                OverlapVolume = overlapVolume,
                Clearance = intersecting ? null : clearance,
                ClearancePoint1 = intersecting ? null : clearancePoint1,
                ClearancePoint2 = intersecting ? null : clearancePoint2,
                Source = "ICollision (v25)",
            };
        }
        finally
        {
            // The collision's tree node is deleted whether the check succeeded or not. COM
            // failures during deletion are ignored so that they do not replace the result or the
            // original exception.
            try
            {
                owner = collision?.Owner;
                owner?.Delete();
            }
            catch (COMException)
            {
            }

            ComHelper.Release(owner);
            ComHelper.Release(collision);
            ComHelper.Release(collisionsRaw);
        }
    }

    /// <summary>Число тел компонента (API5 <c>BodyCollection</c>).</summary>
    private int BodyCount(int componentIndex, List<object> com)
    {
        // The part and its body collection both go into the shared release list. A collection that
        // is not a ksBodyCollection counts as 0 bodies.
        var part = PartLocator.Get(_session, componentIndex);
        com.Add(part);
        if (part.BodyCollection() is not ksBodyCollection bodies)
            return 0;
        com.Add(bodies);
        return bodies.GetCount();
    }

    /// <summary>
    /// A null result means no intersection, a non-array object counts as an intersection, and an
    /// array counts only when it is non-empty. Any exception is read as no intersection. The second
    /// body is cast to the Body7 coclass that the call expects.
    /// </summary>
    private static bool Intersects(IBody7 first, IBody7 second, bool checkTangent)
    {
        object? result = null;
        try
        {
            result = first.CheckIntersectionWithBody((Body7)second, checkTangent);
            if (result is null)
                return false;

            return result is not Array array || array.Length > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            ComHelper.Release(result);
        }
    }

    /// <summary>
    /// The raw part is added to the release list before the null check. The name is read through a
    /// helper that yields a string even when the read fails.
    /// </summary>
    private static (IPart7 Part, string Name) ComponentAt(IParts7 parts, int index, List<object> com)
    {
        Part7 raw = parts.Part[index];
        com.Add(raw);
        IPart7 part = raw ?? throw new InvalidOperationException($"Компонент [{index}] недоступен как IPart7.");
        return (part, ComHelper.SafeStr(() => part.Name));
    }

    /// <summary>
    /// For each point group from BodyFacePoints (argument 12), it transforms points into assembly
    /// space in turn. It takes the first one that finds a face owned by this component and yields
    /// an IBody7, then moves to the next group. Bodies are deduplicated by Reference, so several
    /// groups on one body add it only once.
    /// </summary>
    private List<IBody7> BodiesOf(IPart7 top, IPart7 part7, int componentIndex, int docRef, List<object> com)
    {
        var bodies = new List<IBody7>();

        // The component's references (its own and those of the parts inside it) are what tell its
        // faces apart from other components' faces found at the same assembly point, so without
        // them the check cannot proceed.
        List<int> ownerRefs;
        try
        {
            // Reference reading failures are wrapped with the component index so the caller knows
            // which side could not be identified.
            ownerRefs = References(part7);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Не удалось прочитать идентификатор компонента [{componentIndex}] — отличить его грани "
                + $"от чужих нечем: {ex.Message}", ex);
        }

        // The component is located a second time to learn its document reference. It is compared
        // with the reference captured at the start of the check.
        var (part, partDocRef) = PartLocator.GetWithDocRef(_session, componentIndex);
        com.Add(part);
        if (docRef != 0 && partDocRef != 0 && docRef != partDocRef)
            throw new InvalidOperationException(
                "Активный документ сменился во время проверки пересечения — компоненты достались бы разным сборкам. Повторите вызов (изолироваться позволяет kompas_connect(instance=\"private\")).");

        foreach (var facePoints in ModelInspectionService.BodyFacePoints(part, 12))
        {
            foreach (var point in facePoints)
            {
                double x = point.X, y = point.Y, z = point.Z;
                // Points that cannot be transformed are skipped; the transform uses the part from
                // the active assembly's collection.
                if (!top.TransformPoint(ref x, ref y, ref z, (Part7)part7))
                    continue;

                var face = FindFaceInAssembly(top, x, y, z, ownerRefs);
                if (face is null)
                    continue;
                // Every face found is kept in the release list, including faces whose body is
                // later skipped.
                com.Add(face);

                object body;
                try
                {
                    body = face.Body;
                }
                catch
                {
                    continue;
                }
                com.Add(body);

                if (body is not IBody7 solid)
                    continue;

                if (!bodies.Any(b => SameBody(b, solid)))
                    bodies.Add(solid);
                // The break runs even when the body was already known, so each group contributes
                // at most one body lookup.
                break;
            }
        }

        return bodies;
    }

    /// <summary>
    /// Compares bodies by Reference. A body whose Reference cannot be read compares unequal, so it
    /// is added as a new body.
    /// </summary>
    private static bool SameBody(IBody7 a, IBody7 b)
    {
        try
        {
            return a.Reference == b.Reference;
        }
        catch
        {
            return false;
        }
    }

    public Task<AssemblyObjectRef> SetComponentFixedAsync(int componentIndex, bool isFixed, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => SetComponentFixedCore(componentIndex, isFixed), ct);

    /// <summary>
    /// Writes Fixed, updates the part, rebuilds, then reads Fixed back. The outcome counts as
    /// applied only if the read-back value equals the request. The rebuild result is reported in
    /// Rebuilt but does not decide success.
    /// </summary>
    private AssemblyObjectRef SetComponentFixedCore(int componentIndex, bool isFixed)
    {
        IPart7? top = null;
        object? parts = null;
        object? component = null;
        try
        {
            top = RequireActiveAssembly();
            parts = top.Parts ?? throw new InvalidOperationException(
                "Не удалось получить коллекцию компонентов сборки (Parts).");
            var partsTyped = (IParts7)parts;
            AssemblyValidation.RequireIndexInRange(componentIndex, partsTyped.Count, "компонента", "componentIndex");

            component = partsTyped.Part[componentIndex];
            var part = component as IPart7
                       ?? throw new InvalidOperationException($"Компонент [{componentIndex}] недоступен как IPart7.");
            var name = ComHelper.SafeStr(() => part.Name);

            part.Fixed = isFixed;
            part.Update();
            var rebuilt = top.RebuildModel(true);

            bool actual;
            try
            {
                // A failed read-back throws even though the write may have taken effect, because
                // the state could not be confirmed.
                actual = part.Fixed;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Фиксация компонента '{name}' [{componentIndex}] задана, но прочитать состояние "
                    + $"обратно не удалось — результат не подтверждён: {ex.Message}", ex);
            }

            if (actual != isFixed)
                throw new InvalidOperationException(
                    $"Компонент '{name}' [{componentIndex}] остался {(actual ? "зафиксированным" : "свободным")} — "
                    + "КОМПАС не принял изменение фиксации.");

            return new AssemblyObjectRef { Index = componentIndex, Name = name, Rebuilt = rebuilt };
        }
        finally
        {
            ComHelper.Release(component);
            ComHelper.Release(parts);
            ComHelper.Release(top);
        }
    }

    public Task<AssemblyObjectRef> DeleteComponentAsync(int componentIndex, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => DeleteComponentCore(componentIndex), ct);

    /// <summary>
    /// Counts mates before and after deleting the component and rebuilding, and reports the
    /// difference. Example: 7 before and 5 after give RemovedMates 2. 5 before and 6 after, or any
    /// unreadable count, give null.
    /// </summary>
    private AssemblyObjectRef DeleteComponentCore(int componentIndex)
    {
        IPart7? top = null;
        object? parts = null;
        object? component = null;
        try
        {
            top = RequireActiveAssembly();
            parts = top.Parts ?? throw new InvalidOperationException(
                "Не удалось получить коллекцию компонентов сборки (Parts).");
            var partsTyped = (IParts7)parts;
            AssemblyValidation.RequireIndexInRange(componentIndex, partsTyped.Count, "компонента", "componentIndex");

            component = partsTyped.Part[componentIndex];
            var part = component as IPart7
                       ?? throw new InvalidOperationException($"Компонент [{componentIndex}] недоступен как IPart7.");
            var name = ComHelper.SafeStr(() => part.Name);

            var matesBefore = MateCount(top);
            // DeleteViaOwner releases the Owner object itself, so it is not tracked here.
            DeleteViaOwner(part.Owner, $"компонент '{name}' [{componentIndex}]");
            var rebuilt = top.RebuildModel(true);
            var matesAfter = MateCount(top);

            int? removedMates = matesBefore is int before && matesAfter is int after && before >= after
                ? before - after
                : null;

            return new AssemblyObjectRef
            {
                Index = componentIndex, Name = name, Rebuilt = rebuilt, RemovedMates = removedMates,
            };
        }
        finally
        {
            ComHelper.Release(component);
            ComHelper.Release(parts);
            ComHelper.Release(top);
        }
    }

    public Task<AssemblyObjectRef> DeleteMateAsync(int mateIndex, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => DeleteMateCore(mateIndex), ct);

    /// <summary>
    /// Deletes the mate's tree node and rebuilds. An empty mate name is replaced with the text of
    /// its constraint type so that the result still names what was removed.
    /// </summary>
    private AssemblyObjectRef DeleteMateCore(int mateIndex)
    {
        IPart7? top = null;
        object? mates = null;
        object? mateRaw = null;
        try
        {
            top = RequireActiveAssembly();
            mates = top.MateConstraints ?? throw new InvalidOperationException(
                "Не удалось получить коллекцию сопряжений сборки (MateConstraints).");
            var matesTyped = (IMateConstraints3D)mates;
            AssemblyValidation.RequireIndexInRange(mateIndex, matesTyped.Count, "сопряжения", "mateIndex");

            mateRaw = matesTyped.MateConstraint3D[mateIndex];
            var mate = mateRaw as IMateConstraint3D
                       ?? throw new InvalidOperationException(
                           $"Сопряжение [{mateIndex}] недоступно как IMateConstraint3D.");

            var name = ComHelper.SafeStr(() => mate.Name);
            if (name.Length == 0)
                name = ComHelper.SafeStr(() => mate.ConstraintType.ToString());

            DeleteViaOwner(mate.Owner, $"сопряжение '{name}' [{mateIndex}]");
            var rebuilt = top.RebuildModel(true);
            return new AssemblyObjectRef { Index = mateIndex, Name = name, Rebuilt = rebuilt };
        }
        finally
        {
            ComHelper.Release(mateRaw);
            ComHelper.Release(mates);
            ComHelper.Release(top);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the collection cannot be read, which keeps
    /// DeleteComponentCore from failing on the count alone.
    /// </summary>
    private static int? MateCount(IPart7 top)
    {
        object? mates = null;
        try
        {
            mates = top.MateConstraints;
            return mates is IMateConstraints3D typed ? typed.Count : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            ComHelper.Release(mates);
        }
    }

    /// <summary>
    /// Takes ownership of ownerRaw and releases it on every path. A non-IFeature7 owner or a FALSE
    /// from Delete throws with the description of what was being deleted.
    /// </summary>
    private static void DeleteViaOwner(object ownerRaw, string what)
    {
        try
        {
            if (ownerRaw is not IFeature7 feature)
                throw new InvalidOperationException(
                    "Не удалось получить узел дерева (Owner), чтобы удалить " + what + ".");

            if (!feature.Delete())
                throw new InvalidOperationException("Delete вернул FALSE — не удалось удалить " + what + ".");
        }
        finally
        {
            ComHelper.Release(ownerRaw);
        }
    }

    /// <summary>
    /// FindObjectsByPoint yields either a single IFace or an enumerable. A single face is returned
    /// only if its owner matches. From an enumerable, the first matching face is kept and every
    /// other candidate is released. An empty reference list accepts any face.
    /// </summary>
    private static IFace? FindFaceInAssembly(IPart7 top, double x, double y, double z, List<int> expectedOwnerRefs)
    {
        object? found = null;
        try
        {
            found = top.FindObjectsByPoint(x, y, z, false);
            if (found is IFace single)
            {
                if (!OwnedBy(single, expectedOwnerRefs))
                    return null;

                // Clearing found hands the face to the caller; otherwise the finally would release
                // the object being returned.
                found = null;
                return single;
            }

            if (found is System.Collections.IEnumerable candidates)
            {
                IFace? result = null;
                foreach (var candidate in candidates)
                {
                    if (result is null && candidate is IFace face && OwnedBy(face, expectedOwnerRefs))
                    {
                        result = face;
                        continue;
                    }
                    ComHelper.Release(candidate);
                }
                return result;
            }

            return null;
        }
        finally
        {
            ComHelper.Release(found);
        }
    }

    private static bool OwnedBy(IFace face, List<int> expectedOwnerRefs)
    {
        // No owner references means no component was requested, so any face is accepted.
        if (expectedOwnerRefs.Count == 0)
            return true;

        // The face's part reference is compared against the list. Failing to read the part or its
        // reference counts as not owned.
        object? partRaw = null;
        try
        {
            try
            {
                partRaw = face.Part;
            }
            catch
            {
                return false;
            }

            if (partRaw is not IPart7 part)
                return false;

            try
            {
                return expectedOwnerRefs.Contains(part.Reference);
            }
            catch
            {
                return false;
            }
        }
        finally
        {
            ComHelper.Release(partRaw);
        }
    }

    /// <summary>
    /// No index gives an empty list, which turns off ownership filtering in OwnedBy. A given index
    /// must be in range and resolve to an IPart7.
    /// </summary>
    private static List<int> ComponentReference(IParts7? parts, int? componentIndex)
    {
        if (!componentIndex.HasValue)
            return [];

        if (parts is null)
            throw new InvalidOperationException(
                "Не удалось получить коллекцию компонентов сборки (Parts) — проверить принадлежность "
                + $"грани компоненту [{componentIndex}] нечем.");

        AssemblyValidation.RequireIndexInRange(componentIndex.Value, parts.Count, "компонента", "componentIndex");

        object? component = null;
        try
        {
            component = parts.Part[componentIndex.Value];
            if (component is not IPart7 part)
                throw new InvalidOperationException($"Компонент [{componentIndex}] недоступен как IPart7.");
            return References(part);
        }
        finally
        {
            ComHelper.Release(component);
        }
    }

    /// <summary>
    /// Reference компонента и деталей внутри него (у подсборки): грань внутри подсборки принадлежит
    /// её детали, а не самому компоненту.
    /// </summary>
    private static List<int> References(IPart7 component)
    {
        // Depth-first: the component's own reference first, then each inner part's references.
        // Subassembly A (10) holding B (11) and C (12), with D (13) inside C, gives [10, 11, 12,
        // 13]. When the inner collection is not an IParts7, only the component's own reference is
        // returned.
        var references = new List<int> { component.Reference };
        var inner = ComHelper.SafeObj(() => component.Parts);
        try
        {
            if (inner is IParts7 parts)
                for (var i = 0; i < parts.Count; i++)
                {
                    Part7 part = parts.Part[i];
                    try { references.AddRange(References(part)); }
                    finally { ComHelper.Release(part); }
                }
            return references;
        }
        finally
        {
            ComHelper.Release(inner);
        }
    }

    private static MateFaceInfo DescribeFace(IParts7? parts, IFace face)
    {
        // Radius is read only for cylinder, cone and sphere faces; other types report 0.
        var faceType = FaceTypeOf(face);
        var radius = faceType is "cylinder" or "cone" or "sphere"
            ? ComHelper.SafeNum(() => face.Radius)
            : 0;

        object? partRaw = null;
        try
        {
            try
            {
                partRaw = face.Part;
            }
            catch
            {
            }

            // An unreadable part leaves owner null, which gives ComponentIndex -1, ComponentRef 0
            // and an empty name.
            var owner = partRaw as IPart7;
            var ownerRef = 0;
            if (owner is not null)
            {
                try
                {
                    ownerRef = owner.Reference;
                }
                catch
                {
                }
            }

            return new MateFaceInfo
            {
                ComponentIndex = owner is not null && parts is not null ? IndexOfPart(parts, owner) : -1,
                ComponentRef = ownerRef,
                ComponentName = owner is null ? "" : ComHelper.SafeStr(() => owner.Name),
                FaceType = faceType,
                Radius = radius,
            };
        }
        finally
        {
            ComHelper.Release(partRaw);
        }
    }

    /// <summary>
    /// The probes run in a fixed order and the first true one wins. A probe that fails counts as
    /// false, so an unreadable face ends as "other".
    /// </summary>
    private static string FaceTypeOf(IFace face)
    {
        if (ComHelper.SafeBool(() => face.IsPlanar)) return "plane";
        if (ComHelper.SafeBool(() => face.IsCylinder)) return "cylinder";
        if (ComHelper.SafeBool(() => face.IsCone)) return "cone";
        if (ComHelper.SafeBool(() => face.IsSphere)) return "sphere";
        if (ComHelper.SafeBool(() => face.IsTorus)) return "torus";
        if (ComHelper.SafeBool(() => face.IsNurbsSurface)) return "nurbs";
        return "other";
    }

    /// <summary>
    /// Linear scan of the top-level collection comparing References. It returns -1 when the part's
    /// reference or the count cannot be read, or when nothing matches. Failures on single
    /// candidates skip that candidate.
    /// </summary>
    private static int IndexOfPart(IParts7 parts, IPart7 part)
    {
        int reference;
        int count;
        try
        {
            reference = part.Reference;
            count = parts.Count;
        }
        catch
        {
            return -1;
        }

        for (var i = 0; i < count; i++)
        {
            object? candidate = null;
            try
            {
                candidate = parts.Part[i];
                if (candidate is IPart7 candidatePart && candidatePart.Reference == reference)
                    return i;
            }
            catch
            {
            }
            finally
            {
                ComHelper.Release(candidate);
            }
        }

        return -1;
    }

    /// <summary>
    /// Same scan over the mate collection. -1 means the new mate's position could not be
    /// determined.
    /// </summary>
    private static int IndexOfMate(IMateConstraints3D mates, IMateConstraint3D mate)
    {
        int reference;
        int count;
        try
        {
            reference = mate.Reference;
            count = mates.Count;
        }
        catch
        {
            return -1;
        }

        for (var i = 0; i < count; i++)
        {
            object? candidate = null;
            try
            {
                candidate = mates.MateConstraint3D[i];
                if (candidate is IMateConstraint3D candidateMate && candidateMate.Reference == reference)
                    return i;
            }
            catch
            {
            }
            finally
            {
                ComHelper.Release(candidate);
            }
        }

        return -1;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point in messages, for example "1.5, 0, -2".
    /// </summary>
    private static string Pt(double x, double y, double z)
        => string.Create(CultureInfo.InvariantCulture, $"{x}, {y}, {z}");

    /// <summary>
    /// Two fixed decimals, invariant culture: 3.14159 becomes "3.14".
    /// </summary>
    private static string Num(double value) => value.ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null face info stands for a datum side and is described by the fixed placeholder text.
    /// </summary>
    private static string Pair(MateFaceInfo? first, MateFaceInfo? second)
        => $"Сторона 1 → {first?.Describe() ?? "вспомогательный объект"}; "
           + $"сторона 2 → {second?.Describe() ?? "вспомогательный объект"}.";

    private static string SideText(ResolvedSide side, MateFaceInfo? found)
        => side.ByDatum
            ? MateDatums.Describe(side.Datum!.Value) + " " + SideOwner(side)
            : found?.Describe() ?? "объект не определён";

    /// <summary>
    /// Deletes the last component while Count exceeds the baseline, so it assumes new components
    /// are appended at the end. Example: baseline 4 and count 5 delete index 4 and stop. The
    /// eight-attempt cap ends the loop if Delete leaves the count unchanged. All exceptions are
    /// swallowed, so the caller's exception is the one seen.
    /// </summary>
    private static void RollbackInsertion(IPart7 top, IParts7 parts, int beforeCount)
    {
        try
        {
            for (var attempt = 0; parts.Count > beforeCount && attempt < 8; attempt++)
            {
                object? last = null;
                object? owner = null;
                try
                {
                    last = parts.Part[parts.Count - 1];
                    if (last is not IPart7 part)
                        break;

                    owner = part.Owner;
                    if (owner is not IFeature7 feature)
                        break;

                    feature.Delete();
                }
                finally
                {
                    ComHelper.Release(owner);
                    ComHelper.Release(last);
                }
            }

            top.RebuildModel(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks run in order: a document exists, it is the expected one, it is an assembly, it is 3D,
    /// and it has a TopPart. The returned top part belongs to the caller, while the document object
    /// is released here. The hard cast to IKompasDocument throws InvalidCastException for any other
    /// object.
    /// </summary>
    private IPart7 RequireActiveAssembly(int expectedDocRef = 0)
    {
        object? doc = null;
        try
        {
            doc = _session.Application.ActiveDocument
                  ?? throw new InvalidOperationException(
                      "Нет активного документа. Создайте сборку: document_create assembly.");
            var document = (IKompasDocument)doc;
            EnsureSameDocument(expectedDocRef, document);

            if (document.DocumentType != DocumentTypeEnum.ksDocumentAssembly)
                throw new InvalidOperationException(
                    $"Активный документ не является сборкой (тип: {document.DocumentType}). "
                    + "Создайте сборку: document_create assembly.");

            if (doc is not IKompasDocument3D document3D)
                throw new InvalidOperationException("Активный документ не является 3D-документом.");

            return document3D.TopPart
                   ?? throw new InvalidOperationException("Не удалось получить TopPart сборки.");
        }
        finally
        {
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// Throws only when both references are known and differ. An expected value of 0, an unreadable
    /// reference or an actual value of 0 all let the call proceed.
    /// </summary>
    private static void EnsureSameDocument(int expectedDocRef, IKompasDocument doc)
    {
        if (expectedDocRef == 0)
            return;

        int actual;
        try
        {
            actual = doc.Reference;
        }
        catch
        {
            return;
        }

        if (actual == 0 || actual == expectedDocRef)
            return;

        throw new InvalidOperationException(
            "Активный документ сменился между выбором грани и её переводом в координаты сборки — сопряжение ушло бы не в тот документ. Повторите вызов (в общем экземпляре КОМПАС вкладку мог переключить человек; изолироваться от этого позволяет kompas_connect(instance=\"private\")).");
    }

    private sealed partial record ResolvedSide
    {
        /// <summary>
        /// "1" or "2"; used only in messages to name the side.
        /// </summary>
        public required string Which { get; init; }
        public double X { get; init; }
        public double Y { get; init; }
        public double Z { get; init; }
        public MateDatum? Datum { get; init; }
        /// <summary>
        /// Set only for sides addressed by face index; DescribeSide uses it to tell those apart
        /// from point sides.
        /// </summary>
        public int? FaceIndex { get; init; }
        public int? ComponentIndex { get; init; }
        /// <summary>
        /// Set only for face-index sides; without it, VerifyAddressedFace accepts whatever face was
        /// found.
        /// </summary>
        public double? ExpectedArea { get; init; }
        /// <summary>
        /// Copied from the face address; false selects the "point outside the face" explanation in
        /// DescribeSide.
        /// </summary>
        public bool PointOnFace { get; init; }
    }
}
