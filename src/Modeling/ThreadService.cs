/*
 * Places a thread on one cylindrical face of the active part and reports what KOMPAS actually
 * built. ThreadAsync checks its arguments on the caller's thread, then hands ThreadCore to the
 * dispatcher, which runs it on the KOMPAS thread. ThreadCore finds the face, either by a point or
 * by the center of an indexed face obtained through FaceCenter. It adds a thread and sizes it from
 * the metric tables gathered by MetricThreadTables. It then updates the thread and verifies
 * diameter, pitch, hand and length before rebuilding and registering the new tree node. Any
 * failure before that rebuild deletes the half-made thread in the finally block.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Query;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants3D;
using KompasAPI7;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Постановка резьбы на цилиндрическую грань — примитив <c>create_thread</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ThreadService
{
    /// <summary>
    /// Absolute tolerance in millimetres for comparing values read back from KOMPAS. For example, a
    /// requested length of 20 read back as 20.0000004 still counts as equal.
    /// </summary>
    private const double Tolerance = 1e-06;

    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;
    private readonly PartModeler _modeler;

    public ThreadService(KompasSession session, KompasDispatcher dispatcher, PartModeler modeler)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _modeler = modeler ?? throw new ArgumentNullException(nameof(modeler));
    }

    /// <summary>
    /// Ставит резьбу на одну цилиндрическую грань (вал или отверстие).
    /// </summary>
    /// <remarks>
    /// Грань задаётся ровно одним способом: индексом или точкой внутри неё.
    /// </remarks>
    public Task<ThreadResult> ThreadAsync(
        int? faceIndex,
        Point3d? point,
        ThreadRequest request,
        string? name = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Equal HasValue flags mean both were given or neither was, and both cases are rejected.
        if (faceIndex.HasValue == point.HasValue)
        {
            throw new ArgumentException(
                "Грань задаётся ровно одним способом: faceIndex или точкой x,y,z.");
        }

        // Only the index is range-checked here; point coordinates are passed on as they are.
        if (faceIndex is { } i && i < 0)
            throw new ArgumentOutOfRangeException(nameof(faceIndex), "Индекс грани не может быть отрицательным.");

        // The request and the name are checked before dispatch, so a rejected call never queues
        // work on the KOMPAS thread. The title may be null, and it is only applied when it is not.
        request.Validate();
        var title = FeatureName.Normalize(name);

        return _dispatcher.InvokeAsync(() => ThreadCore(faceIndex, point, request, title), ct);
    }

    // Всё дальше выполняется на потоке КОМПАС (STA).
    private ThreadResult ThreadCore(int? faceIndex, Point3d? point, ThreadRequest request, string? title)
    {
        // Each exit from here releases api, either right below or in the finally block.
        var api = _session.Application.ActiveDocument;

        var doc3d = api as IKompasDocument3D;
        if (doc3d is null)
        {
            ComHelper.Release(api);
            throw new InvalidOperationException("Активный документ не является 3D-документом.");
        }

        // These locals keep every COM reference so the finally block can release it whichever step
        // fails. rebuilt records that the thread was accepted and must not be deleted.
        object? topPartRaw = null;
        object? symbolsRaw = null;
        IFace? face = null;
        IThread? thread = null;
        MetricThreadTables? tables = null;
        var rebuilt = false;
        try
        {
            topPartRaw = doc3d.TopPart;
            if (topPartRaw is not IPart7 topPart)
                throw new InvalidOperationException("Не удалось получить TopPart активного документа.");

            // grip only names the face in messages, either as the point or as the index in
            // brackets, such as "[3]".
            var grip = point is { } p
                ? $"в точке ({Mm(p.X)}; {Mm(p.Y)}; {Mm(p.Z)})"
                : $"[{faceIndex}]";

            // An index is turned into the face's center point, so both routes end in
            // FaceLookup.At. faceIndex cannot be null here, because exactly one of the two
            // selectors passed the argument check.
            var at = point ?? FaceCenter(faceIndex!.Value);
            face = FaceLookup.At(topPart, at.X, at.Y, at.Z)
                ?? throw new InvalidOperationException($"Грань {grip} не найдена. Сверьтесь с list_faces.");

            // Резьба ставится только на цилиндрическую грань.
            if (!face.IsCylinder)
                throw new InvalidOperationException(
                    $"Грань {grip} — {FaceKind(face)}, а резьба ставится только на ЦИЛИНДРИЧЕСКУЮ грань " +
                    "(вал или отверстие). Возьмите грань из list_faces(type=\"cylinder\").");

            // Doubling the radius gives the face diameter; a radius of 4 gives 8. That value feeds
            // sizing and is reported as FaceDiameter.
            var diameter = face.Radius * 2.0;

            // Число узлов дерева — до постановки, для регистрации нового узла.
            var treeBefore = _modeler.TreeCountOnSta();

            // The tree count taken just above is read before Add, so registration at the end can
            // tell which node the thread created.
            symbolsRaw = (topPart as ISymbols3DContainer)?.Threads;
            if (symbolsRaw is not IThreads collection)
                throw new InvalidOperationException("Коллекция резьб (ISymbols3DContainer.Threads) недоступна у этой детали.");

            thread = collection.Add()
                ?? throw new InvalidOperationException("Threads.Add() вернул null.");

            if (thread is not IThreadsParameters parameters)
                throw new InvalidOperationException("Резьба не приводится к IThreadsParameters.");

            thread.BaseObject = (IModelObject)face;

            // Internal and the coefficient are read after the face is bound and passed to sizing.
            // A non-positive coefficient falls back to ThreadSizing.DefaultInternalCoefficient.
            var isInternal = parameters.Internal;
            var coef = ComHelper.SafeNum(() => parameters.InternalDiameterCoefficient);

            tables = MetricThreadTables.Read(_session.Application);

            // Sizing works from the face diameter, the table diameters and the CoarsePitch lookup;
            // its Note ends up in SizeNote.
            var size = ThreadSizing.Resolve(
                faceDiameter: diameter,
                isInternal,
                request,
                tables.Diameters,
                tables.CoarsePitch,
                coef > 0 ? coef : ThreadSizing.DefaultInternalCoefficient);

            // The diameter is set by hand. When no table lists the diameter and pitch pair, or
            // Init rejects it, both values are assigned directly, which is how a thread can end up
            // with no designation.
            thread.AutoDiameter = false;
            var table = tables.TableFor(size.Diameter, size.Pitch);
            if (table is null || !parameters.Init(table, size.Diameter, size.Pitch))
            {
                parameters.Diameter = size.Diameter;
                parameters.Pitch = size.Pitch;
            }

            // Length starts as automatic, so the first Update spans the whole face. That length is
            // then used as the limit for a requested one.
            thread.AutoLenght = true;
            thread.LeftThread = request.Left;
            if (title is not null)
                thread.Name = title;

            // A false result throws, and the finally block deletes the thread because rebuilt is
            // still false.
            if (!thread.Update())
                throw new InvalidOperationException(
                    $"КОМПАС не построил резьбу на грани {grip} (Ø{Mm(size.Diameter)}×{Mm(size.Pitch)}).");

            // КОМПАС длину гранью не ограничивает: проверяем её сами.
            if (request.Length is { } wanted)
            {
                // limit is the automatic full length from the first Update. With a 30 mm face,
                // 30.0000005 passes and 31 throws.
                var limit = thread.Lenght;
                if (wanted > limit + Tolerance)
                {
                    throw new InvalidOperationException(
                        $"Длина резьбы {Mm(wanted)} мм больше цилиндрической грани ({Mm(limit)} мм). " +
                        "Резьба удалена; задайте length не больше длины грани или не задавайте вовсе.");
                }

                // The requested length is applied only after the limit check, and a second Update
                // must accept it.
                thread.AutoLenght = false;
                thread.Lenght = wanted;
                if (!thread.Update())
                {
                    throw new InvalidOperationException(
                        $"КОМПАС не принял длину резьбы {Mm(wanted)} мм на грани {grip}. Резьба удалена.");
                }
            }

            // The values are read back rather than trusted. If 10×1.5 was asked for and 10×1.25
            // came back, this throws, so a report never shows parameters other than the requested
            // ones.
            var setDiameter = parameters.Diameter;
            var setPitch = parameters.Pitch;
            var setLeft = thread.LeftThread;
            if (Math.Abs(setDiameter - size.Diameter) > Tolerance
                || Math.Abs(setPitch - size.Pitch) > Tolerance
                || setLeft != request.Left)
            {
                throw new InvalidOperationException(
                    $"КОМПАС подменил параметры резьбы: просили Ø{Mm(size.Diameter)}×{Mm(size.Pitch)}{(request.Left ? " левую" : "")}, " +
                    $"получилось Ø{Mm(setDiameter)}×{Mm(setPitch)}{(setLeft ? " левая" : "")}. Резьба удалена.");
            }

            // When no length was requested, placedLength is the automatic full face length and is
            // not compared with anything.
            var placedLength = thread.Lenght;
            if (request.Length is { } ordered && Math.Abs(placedLength - ordered) > Tolerance)
            {
                throw new InvalidOperationException(
                    $"КОМПАС принял длину резьбы {Mm(placedLength)} мм вместо {Mm(ordered)} мм. Резьба удалена.");
            }

            // Blank designation or standard strings become null in the result, and Describe then
            // prints its no-designation text.
            var cite = ComHelper.SafeStr(() => parameters.Designation);
            var standard = ComHelper.SafeStr(() => parameters.Standard);
            var internalHole = parameters.Internal;      // снимки до Rebuild
            // AutoLenght is still true only when no length was requested, which is what FullLength
            // reports.
            var fullLength = thread.AutoLenght;
            Point3d? start = null;
            Point3d? end = null;
            try
            {
                // A false return or a COMException leaves both points null, and Describe then
                // leaves out the axis.
                if (thread.GetLimitPoints(out var x1, out var y1, out var z1,
                        out var x2, out var y2, out var z2))
                {
                    start = new Point3d(x1, y1, z1);
                    end = new Point3d(x2, y2, z2);
                }
            }
            catch (COMException)
            {
                // Габарит резьбы — сведение для отчёта, а не условие успеха.
            }

            var actualName = ComHelper.SafeStr(() => thread.Name);

            // The flag is set before RebuildDocument. If the rebuild throws, the finally block
            // releases references but does not delete the accepted thread.
            rebuilt = true;
            doc3d.RebuildDocument();

            // Registration compares against the earlier tree count. Handle may come back null, and
            // Describe covers that case.
            return new ThreadResult(
                Handle: _modeler.RegisterApi7NodeOnSta(treeBefore, null),
                Name: actualName,
                Designation: string.IsNullOrWhiteSpace(cite) ? null : cite,
                Standard: string.IsNullOrWhiteSpace(standard) ? null : standard,
                Diameter: setDiameter,
                Pitch: setPitch,
                Length: placedLength,
                FullLength: fullLength,
                Internal: internalHole,
                Left: setLeft,
                FaceDiameter: diameter,
                SizeNote: size.Note,
                Start: start,
                End: end);
        }
        finally
        {
            // Deletion comes before releasing the thread, because DeleteThread still needs the
            // reference. The tables and the remaining COM objects are released afterwards.
            if (!rebuilt && thread is not null) DeleteThread(doc3d, thread);
            tables?.Dispose();
            ComHelper.Release(thread);
            ComHelper.Release(symbolsRaw);
            ComHelper.Release(face);
            ComHelper.Release(topPartRaw);
            ComHelper.Release(api);
        }
    }

    /// <summary>Центр грани с данным индексом (через API5).</summary>
    private Point3d FaceCenter(int index)
    {
        // Uses the API5 document to reach the top part and asks for the center of a single face.
        // The one-element result is unwrapped with [0].
        object? doc3DRaw = null;
        object? partRaw = null;
        try
        {
            doc3DRaw = _session.Kompas.ActiveDocument3D();
            if (doc3DRaw is not ksDocument3D doc3D)
                throw new InvalidOperationException("Нет активного 3D-документа (API5).");

            partRaw = doc3D.GetPart((int)Part_Type.pTop_Part);
            if (partRaw is not ksPart part)
                throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");

            return ModelInspectionService.FaceCenterPoints(part, new[] { index })[0];
        }
        finally
        {
            ComHelper.Release(partRaw);
            ComHelper.Release(doc3DRaw);
        }
    }

    /// <summary>
    /// Names the face kind only for the error message. A COMException or an unrecognised kind
    /// yields the generic text.
    /// </summary>
    private static string FaceKind(IFace face)
    {
        try
        {
            if (face.IsPlanar) return "плоская";
            if (face.IsCone) return "коническая";
            if (face.IsSphere) return "сферическая";
            if (face.IsTorus) return "тороидальная";
        }
        catch (COMException) { }
        return "не цилиндрическая";
    }

    /// <summary>
    /// Удаляет непринятую резьбу через её владельца и перестраивает документ.
    /// </summary>
    private static void DeleteThread(IKompasDocument3D doc3d, IThread thread)
    {
        // Deletion goes through the owning feature. Its errors are swallowed so that the exception
        // already propagating from ThreadCore stays the one the caller sees.
        IFeature7? owner = null;
        try
        {
            owner = thread.Owner;
            owner?.Delete();
        }
        catch
        {
            // Откат — по возможности: исходную ошибку он не заслоняет.
        }
        finally
        {
            ComHelper.Release(owner);
        }

        // The rebuild after deletion is also best-effort.
        try { doc3d.RebuildDocument(); } catch { }
    }

    private static string Mm(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // Метрические таблицы резьб из настроек КОМПАС.
    private sealed class MetricThreadTables : IDisposable
    {
        /// <summary>
        /// Holds each table name with its pattern. Patterns added here belong to this object and
        /// are released in Dispose.
        /// </summary>
        private readonly List<(string Name, IThreadPattern Pattern)> _tables = new();
        /// <summary>
        /// Caches CoarsePitch per diameter, including null results, so repeat lookups make no COM
        /// calls.
        /// </summary>
        private readonly Dictionary<double, double?> _coarse = new();
        private object? _settings;

        /// <summary>
        /// Distinct positive diameters from every metric table read, sorted ascending.
        /// </summary>
        public List<double> Diameters { get; } = new();

        /// <summary>
        /// Читает метрические таблицы резьб (<c>cil0_</c>/<c>cil1_</c>) и собирает их диаметры.
        /// </summary>
        public static MetricThreadTables Read(IApplication app)
        {
            var tables = new MetricThreadTables();
            object? librariesRaw = null;
            try
            {
                tables._settings = app.SystemSettings;
                // Missing settings or a missing library list yield empty tables instead of an
                // exception.
                if (tables._settings is not ISystemSettings settings) return tables;

                librariesRaw = settings.StandardsThreadsListSettings;
                if (librariesRaw is not ILibArraySettings libraries) return tables;

                var seen = new HashSet<double>();
                var ok = false;
                for (var i = 0; i < libraries.LibraryCount; i++)
                {
                    var tableName = libraries.GetLibrary(i, ref ok);
                    if (!ok || tableName is null) continue;

                    // Only tables whose names start with these prefixes, in any case, are treated
                    // as metric.
                    bool metric = tableName.StartsWith("cil0_", StringComparison.OrdinalIgnoreCase)
                        || tableName.StartsWith("cil1_", StringComparison.OrdinalIgnoreCase);
                    if (!metric) continue;

                    object? patternRaw = null;
                    try
                    {
                        patternRaw = settings.get_ThreadPattern(tableName);
                        if (patternRaw is not IThreadPattern pattern) continue;

                        tables._tables.Add((tableName, pattern));
                        // Once the pattern is stored in _tables, clearing patternRaw keeps the
                        // inner finally from releasing it.
                        patternRaw = null;

                        var selected = pattern.SelectDiameters();
                        if (selected is System.Array diameters)
                        {
                            foreach (var raw in diameters)
                            {
                                // seen removes duplicates, so a diameter listed in two tables is
                                // added only once.
                                if (raw is double d && d > 0 && seen.Add(d))
                                    tables.Diameters.Add(d);
                            }
                        }
                    }
                    catch (COMException)
                    {
                        // Таблица, которую не удалось прочитать, пропускается.
                    }
                    finally
                    {
                        ComHelper.Release(patternRaw);
                    }
                }

                tables.Diameters.Sort();
                return tables;
            }
            catch
            {
                // On an unexpected failure, the partly filled tables are disposed and the error is
                // rethrown.
                tables.Dispose();
                throw;
            }
            finally
            {
                ComHelper.Release(librariesRaw);
            }
        }

        /// <summary>
        /// Крупный шаг для диаметра — наибольший шаг из таблиц (при наличии таблиц крупного шага — только из них).
        /// </summary>
        public double? CoarsePitch(double diameter)
        {
            if (_coarse.TryGetValue(diameter, out var cached)) return cached;

            // If any table name contains "coarse", only those tables are consulted. Among the
            // pitches found, the largest wins; with 1.5 and 1.25 for one diameter, 1.5 is
            // returned. Null means no table gave a positive pitch.
            var onlyCoarse = _tables.Any(t => IsCoarse(t.Name));
            double? best = null;
            foreach (var (tableName, pattern) in _tables)
            {
                if (onlyCoarse && !IsCoarse(tableName)) continue;

                try
                {
                    var raw = pattern.SelectP(diameter);
                    if (raw is not System.Array pitches) continue;
                    foreach (var item in pitches)
                    {
                        if (item is double p && p > 0 && (best is null || p > best.Value))
                            best = p;
                    }
                }
                catch (COMException)
                {
                }
            }

            _coarse[diameter] = best;
            return best;
        }

        private static bool IsCoarse(string table)
            => table.Contains("coarse", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Имя таблицы, в которой есть сочетание диаметра и шага.
        /// </summary>
        public string? TableFor(double diameter, double pitch)
        {
            // The out-style values are discarded. The first table, in reading order, that returns
            // a non-blank string for the pair is the one named.
            double angle = 0, profileK = 0, shrink = 0;
            foreach (var (tableName, pattern) in _tables)
            {
                try
                {
                    var set = pattern.SelectParameters(diameter, pitch, ref angle, ref profileK, ref shrink);
                    if (!string.IsNullOrWhiteSpace(set)) return tableName;
                }
                catch (COMException)
                {
                }
            }

            return null;
        }

        public void Dispose()
        {
            // Because the list is cleared and the settings reference nulled, a second call finds
            // nothing left to release.
            foreach (var (_, pattern) in _tables) ComHelper.Release(pattern);
            _tables.Clear();
            ComHelper.Release(_settings);
            _settings = null;
        }
    }
}
