/*
 * Edits faces of the active KOMPAS 3D part by adding construction-tree nodes that move, resize,
 * remove or replace faces. Every public method passes its work to the KompasDispatcher, and the
 * core methods locate faces by 3D points lying on them. When no points are given, list_faces
 * indices are first translated to points through the API5 top part. Each node is created with the
 * container's Add, configured, and checked with Update; a node whose Update fails is deleted
 * again. Moving several faces creates one node per face and rebuilds after each, with no rollback
 * of earlier faces. COM references are released in finally blocks.
 */
using System.Runtime.InteropServices;
using KompasAPI7;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Query;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants;

namespace Kompas.Mcp.Core.Editing;

/// <summary>
/// Сервис редактирования ГРАНЕЙ твёрдого тела: замена, сдвиг, изменение
/// размера и удаление. Каждая операция — отдельный узел дерева построения
/// (FaceMover, FaceReplacer, FaceResizer, FaceRemover).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FaceEditService
{
  /// <summary>Заметка расстояния смещения грани в узле дерева КОМПАСа.</summary>
  private const string OffsetNote = "Расстояние";

  /// <summary>
  /// The session supplies the API7 application (ActiveDocument), the API5 object used by Api5
  /// (Kompas.ActiveDocument3D), and LastInfo, whose major version goes into the "not available"
  /// messages.
  /// </summary>
  private readonly KompasSession _session;
  /// <summary>
  /// Every public method runs its body through this dispatcher's InvokeAsync and passes along the
  /// caller's cancellation token.
  /// </summary>
  private readonly KompasDispatcher _dispatcher;

  public FaceEditService(KompasSession session, KompasDispatcher dispatcher)
  {
    // Both dependencies are required, so a null fails at construction instead of on the first
    // edit.
    _session = session ?? throw new ArgumentNullException(nameof(session));
    _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
  }

  /// <summary>
  /// Single-point shortcut: it wraps the point in a one-element series, so naming and error text
  /// follow the series rules. The double is passed where a ParameterInput is expected.
  /// </summary>
  public Task MoveFaceAsync(double x, double y, double z, double distance, string? name = null, CancellationToken ct = default)
    => MoveFacesAsync(new[] { new Point3d(x, y, z) }, distance, name, ct);

  /// <summary>
  /// Point-addressed series: faceIndices is passed as null, so API5 is needed only when distance is
  /// an expression.
  /// </summary>
  public Task MoveFacesAsync(IReadOnlyList<Point3d> points, ParameterInput distance, string? name = null, CancellationToken ct = default, FeatureLinkReport? report = null)
    => _dispatcher.InvokeAsync(() => MoveFacesCore(points, null, distance, name, report), ct);

  /// <summary>
  /// Сдвиг граней по индексам из <c>list_faces</c> (<c>[i]</c> → <c>i</c>):
  /// грани находятся по точкам на них.
  /// </summary>
  public Task MoveFaceIndicesAsync(IReadOnlyList<int> faceIndices, ParameterInput distance, string? name = null, CancellationToken ct = default, FeatureLinkReport? report = null)
    => _dispatcher.InvokeAsync(() => MoveFacesCore(null, faceIndices, distance, name, report), ct);

  /// <summary>
  /// Only one face source is used. When points is null, the indices are translated to points;
  /// otherwise faceIndices is ignored. The order is: resolve the expression, validate the value,
  /// build all titles, then for each face create a FaceMover, rebuild, and optionally bind.
  /// </summary>
  private void MoveFacesCore(IReadOnlyList<Point3d>? points, IReadOnlyList<int>? faceIndices, ParameterInput distance, string? name, FeatureLinkReport? report)
  {
    if (points is null)
    {
      // An empty or missing source is rejected before the document is touched.
      if (faceIndices is null || faceIndices.Count == 0)
        throw new ArgumentException("Не задана ни одна грань.", nameof(faceIndices));
    }
    else if (points.Count == 0)
      throw new ArgumentException("Не задана ни одна грань.", nameof(points));

    var doc3d = _session.Application.ActiveDocument as IKompasDocument3D
                ?? throw new InvalidOperationException("Активный документ не является 3D-документом.");
    var top = doc3d.TopPart
              ?? throw new InvalidOperationException("Не удалось получить TopPart активного документа.");
    var container = top as ISurfaceContainer
                    ?? throw new InvalidOperationException("Деталь не приводится к ISurfaceContainer (FaceMover недоступен).");

    // API5 handles stay null unless needed, and the outer finally releases them on every path.
    ksDocument3D? api5 = null;
    ksPart? partApi5 = null;
    try
    {
      // API5 нужен и для связывания выражения, и для перевода набора граней
      if (distance.IsExpression || points is null)
      {
        (api5, partApi5) = Api5();
        if (distance.IsExpression)
          distance = distance with { Value = FeatureParameterBinder.Resolve(partApi5!, distance, "distance") };
      }
      // For index input, partApi5 is already set because a null points triggered Api5 above.
      points ??= FacePoints(partApi5, faceIndices);
      // The check runs after the expression is resolved, so an expression that evaluates to 0 or
      // NaN is rejected as well. A nonzero negative value is allowed and sets the direction.
      if (!double.IsFinite(distance.Value) || distance.Value == 0.0)
        throw new ArgumentException(
          $"Смещение не может быть нулевым (получено {distance}).", nameof(distance));
      // КОМПАС хранит модуль смещения отдельно от направления: связывается
      // только положительное выражение
      var bind = distance.IsExpression && distance.Value > 0;
      // The tree size is taken once, before the first node of the series, and that same baseline
      // is passed to every BindRecentNode call.
      var treeBefore = bind ? FeatureParameterBinder.TreeCount(partApi5!) : 0;
      // Titles are built before the first node is created, so anything Series rejects fails while
      // the part is still unchanged.
      var faceNames = new string[points.Count];
      for (var i = 0; i < points.Count; i++)
        faceNames[i] = FeatureName.Series(name, i + 1, points.Count, nameof(name));
      var movers = container.FaceMovers
                   ?? throw new InvalidOperationException("ISurfaceContainer.FaceMovers вернул null.");
      // done counts faces whose MoveOne succeeded; it doubles as the resume position in the
      // failure message.
      var done = 0;
      try
      {
        for (var i = 0; i < points.Count; i++)
        {
          // step names the phase that is running, so the wrapped exception says whether the move,
          // the rebuild or the binding failed.
          var step = "перемещение грани";
          try
          {
            MoveOne(doc3d, top, movers, points[i], distance.Value, faceNames[i]);
            // This is incremented before the rebuild. If the rebuild or binding then fails, done
            // is i+1 and the message says face [i] itself moved. Example: with three faces and a
            // rebuild failure at i=1, done=2; the message reports "face [1] moved, 2 moved,
            // positions [0..1], retry from [2]".
            done++;
            step = "перестроение документа";
            doc3d.RebuildDocument();
            // Binding runs per face, right after that face's rebuild, so each node is bound before
            // the next face's node is added.
            if (bind)
            {
              step = "связывание выражения";
              FeatureParameterBinder.BindRecentNode(
                partApi5!, api5!, new[] { (OffsetNote, distance) }, treeBefore);
            }
          }
          catch (Exception failure)
          {
            // кумулятивный шаг без транзакции: успешные грани ОСТАЮТСЯ
            // смещёнными, а оператор должен знать отказавшую грань по точке
            // на детали, число сдвинутых (сами они остаются позициями
            // [0..done-1] — повтор с этой границы не сдвинет их дважды) и
            // позицию для повтора
            throw new InvalidOperationException(
              $"Грань [{i}] серии (точка ({points[i].X:0.###}, {points[i].Y:0.###}, {points[i].Z:0.###})) — " +
              $"отказ на шаге «{step}»: {failure.Message} " +
              (done > i ? $"Сама грань [{i}] при этом СДВИНУТА. " : "") +
              (done == 0
                ? "Ни одна грань серии не сдвинута."
                : $"Сдвинуто граней: {done} (позиции [0..{done - 1}]) — они ОСТАЮТСЯ смещёнными " +
                  $"(серия не транзакционна); повторите вызов, начиная с позиции [{done}]."),
              failure);
          }
        }
      }
      finally
      {
        // The movers collection is released after the loop, whether it completes or throws.
        ComHelper.Release(movers);
      }

      // On success the report gets the bound-parameter description. For a negative expression
      // nothing was bound, so only the explanatory note is appended.
      if (bind)
        report?.Fill(FeatureParameterBinder.Describe(new[] { (OffsetNote, distance) }));
      else if (distance.IsExpression)
        report?.Append(
          $"Выражение «{distance.Expression}» = {distance.Value:G6} отрицательное, " +
          "поэтому параметр «Расстояние» остался литералом: КОМПАС хранит модуль смещения отдельно от направления. Свяжите положительное выражение, сторону задавайте знаком distance.");
    }
    finally
    {
      ComHelper.Release(partApi5);
      ComHelper.Release(api5);
    }
  }

  // FaceMover: Add → SetFaces → Offset → Direction → Update.
  // Имя узла дерева — опционально; null — КОМПАС назовёт сам.
  // Модуль смещения хранится отдельно от направления: модуль + Direction.
  private static void MoveOne(IKompasDocument3D doc3d, IPart7 top, FaceMovers movers, Point3d p, double distance, string? title)
  {
    // A point that lies on no face stops this face before any node is added, so there is nothing
    // to clean up.
    var face = FaceLookup.At(top, p.X, p.Y, p.Z) ?? throw new InvalidOperationException(
                 $"В точке ({p.X}, {p.Y}, {p.Z}) не найдена грань. Сверьте координаты точки на грани (model_snapshot).");
    try
    {
      // From here on, any failure deletes the half-built node through DeleteNode and rethrows the
      // original exception.
      var fm = movers.Add() ?? throw new InvalidOperationException("FaceMovers.Add() вернул null.");
      try
      {
        if (!fm.SetFaces(new object[] { face }, true))
          throw new InvalidOperationException("FaceMover.SetFaces отверг грань.");
        // Example: distance -4 gives Offset 4 and Direction false, and distance 4 gives Offset 4
        // and Direction true. Zero never reaches this line because MoveFacesCore rejects it.
        fm.Offset = Math.Abs(distance);
        // имя разделяет узлы в дереве построения; null — КОМПАС назовёт сам
        if (title is not null) fm.Name = title;
        fm.Direction = distance > 0;
        // If Update fails in the direction given by the sign of distance, the exception is thrown
        // and the opposite direction is not tried, so the face never moves against the requested sign.
        if (!fm.Update())
          throw new InvalidOperationException("FaceMover.Update вернул FALSE для заданного направления.");
      }
      catch
      {
        // DeleteNode swallows its own errors, so the rethrow below always carries the original
        // failure.
        DeleteNode(doc3d, fm);
        throw;
      }
      finally
      {
        // fm is released whether its node was kept or deleted.
        ComHelper.Release(fm);
      }
    }
    finally
    {
      // The face reference is released last, after the node that used it.
      ComHelper.Release(face);
    }
  }

  /// <summary>
  /// Изменить размер граней, заданных индексами (<c>[i]</c> → <c>i</c>) или
  /// точками: <see cref="IFaceResizer"/> — размер по типу грани
  /// (диаметр цилиндра/сферы, угол конуса).
  /// </summary>
  public Task<FaceResizeResult> ResizeFacesAsync(IReadOnlyList<int> faceIndices, IReadOnlyList<Point3d> points, double size, string? name = null, CancellationToken ct = default)
    => _dispatcher.InvokeAsync<FaceResizeResult>(() =>
    {
      // Faces may come as indices or as points; the call is rejected only when both are empty.
      if (faceIndices is null || faceIndices.Count == 0)
      {
        if (points is null || points.Count == 0)
          throw new ArgumentException("Не задана ни одна грань.", nameof(faceIndices));
      }
      // NaN, infinities, zero and negative values are rejected. The same number later becomes a
      // diameter or a cone angle, depending on the face type.
      if (!double.IsFinite(size) || size <= 0)
        throw new ArgumentException($"Размер должен быть больше нуля (получено {size}).", nameof(size));
      // наличие нового типа и члена в установленной версии КОМПАСа
      // проверяется до входа в метод, который их использует
      if (!KompasCapabilities.HasType("KompasAPI7.IFaceResizer") ||
          !KompasCapabilities.HasMember("KompasAPI7.ISurfaceContainer", "FaceResizers"))
        throw new InvalidOperationException(KompasCapabilities.Unavailable("Изменение размера грани", _session.LastInfo?.MajorVersion ?? 0));
      try
      {
        // If loading IFaceResizer or one of its members still fails when ResizeCore is
        // JIT-compiled, the two catches below turn that into the same "not available" message and
        // keep the original as the inner exception.
        return ResizeCore(faceIndices, points, size, name);
      }
      catch (TypeLoadException load)
      {
        throw new InvalidOperationException(KompasCapabilities.Unavailable("Изменение размера грани", _session.LastInfo?.MajorVersion ?? 0), load);
      }
      catch (MissingMemberException missing)
      {
        throw new InvalidOperationException(KompasCapabilities.Unavailable("Изменение размера грани", _session.LastInfo?.MajorVersion ?? 0), missing);
      }
    }, ct);

  /// <summary>
  /// NoInlining keeps ResizeCore a separate JIT unit, so a type-load error for IFaceResizer is
  /// raised at the call inside the try above rather than when the enclosing lambda is compiled.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private FaceResizeResult ResizeCore(IReadOnlyList<int> faceIndices, IReadOnlyList<Point3d> points, double size, string? name)
  {
    var doc3d = _session.Application.ActiveDocument as IKompasDocument3D
                ?? throw new InvalidOperationException("Активный документ не является 3D-документом.");
    var top = doc3d.TopPart
              ?? throw new InvalidOperationException("Не удалось получить TopPart активного документа.");
    var container = top as ISurfaceContainer
                    ?? throw new InvalidOperationException("Деталь не приводится к ISurfaceContainer.");
    // A non-empty points list wins; otherwise the indices are translated through the API5 part.
    if (points is null || points.Count == 0)
      points = FacePoints(Api5().part, faceIndices);
    // грани находятся по точкам на них
    var refs = new List<object>(points.Count);
    object? box = null;
    IFaceResizer? resizer = null;
    var saved = false;
    try
    {
      foreach (var p in points)
        refs.Add(FaceLookup.At(top, p.X, p.Y, p.Z) ?? throw new InvalidOperationException(
                   $"В точке ({p.X}; {p.Y}; {p.Z}) грань не найдена."));
      // The value is read as object and pattern-matched, so an unexpected container value yields a
      // clear message instead of a cast exception.
      box = container.FaceResizers;
      if (box is not IFaceResizers set)
        throw new InvalidOperationException("FaceResizers недоступен у этой детали.");
      // From here the node exists in the tree, and saved decides in finally whether it is deleted.
      resizer = set.Add() ?? throw new InvalidOperationException("FaceResizers.Add() вернул null.");
      resizer.Faces = refs.ToArray();
      // прежний диаметр (радиус первой грани × 2) — для отчёта
      double? before = null;
      // The previous size is best effort: only the first face is examined, and a COM error on
      // Radius just omits it. Example: radius 6 gives before = 12.
      try
      {
        if (refs[0] is IFace first && first.Radius > 0)
          before = first.Radius * 2;
      }
      catch (COMException)
      {
        // радиус недоступен — прежний диаметр не сообщается
      }
      // KOMPAS derives the type from the face set it received; the switch writes size into the
      // matching property. Mixed or planar sets land in default.
      var resizerType = resizer.FaceResizerType;
      switch (resizerType)
      {
        case ksFaceResizerTypeEnum.ksFaceResizerCylinder:
          resizer.CylinderDiameter = size;
          break;
        case ksFaceResizerTypeEnum.ksFaceResizerSphere:
          resizer.SphereDiameter = size;
          break;
        case ksFaceResizerTypeEnum.ksFaceResizerCone:
          // For a cone, size is written as an angle, not a length.
          resizer.ConeAngle = size;
          break;
        default:
          throw new InvalidOperationException(
            "КОМПАС не признал набор граней подходящим для изменения размера (FaceResizerType = Unknown). Годятся грани ОДНОГО типа: цилиндрические, сферические или конические — плоскую грань так не изменить, для неё move_face.");
      }
      if (name is not null) resizer.Name = name;
      if (!resizer.Update())
        throw new InvalidOperationException(
          $"Изменение размера отвергнуто КОМПАС (тип {resizerType}, размер {size} мм). Чаще всего " +
          "это значит, что новый размер несовместим с соседней геометрией: отверстие вышло за пределы тела или столкнулось с другим элементом.");
      // saved is set only after Update succeeds; any earlier throw leaves it false, so finally
      // deletes the node.
      saved = true;
      doc3d.RebuildDocument();
      // The previous diameter is reported only for cylinders and spheres. For a cone it is null
      // because size there is an angle and would not be comparable.
      return new FaceResizeResult(refs.Count, resizerType.ToString(), size, resizerType != ksFaceResizerTypeEnum.ksFaceResizerCone ? before : null);
    }
    finally
    {
      // узел остался в дереве только при Update() == true
      if (!saved && resizer is not null)
        DeleteResizer(doc3d, resizer);
      ComHelper.Release(resizer);
      ComHelper.Release(box);
      // Face references are released in reverse order of acquisition, after the node and the
      // collection.
      for (var i = refs.Count - 1; i >= 0; i--)
        ComHelper.Release(refs[i]);
    }
  }

  // Удаление несостоявшегося узла изменения размера из дерева построения.
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static void DeleteResizer(IKompasDocument3D doc3d, IFaceResizer rz)
  {
    // Owner is the feature node. Deleting it and rebuilding takes the rejected node out of the
    // tree.
    IFeature7? feature = null;
    try
    {
      feature = rz.Owner;
      feature?.Delete();
      // Errors are swallowed because this runs from a finally; a throw here would replace the
      // exception that triggered the cleanup.
      doc3d.RebuildDocument();
    }
    catch (Exception)
    {
    }
    finally
    {
      ComHelper.Release(feature);
    }
  }

  /// <summary>
  /// Удалить грани, заданные индексами из <c>list_faces</c> (<c>[i]</c> → <c>i</c>)
  /// или точками: <see cref="IFaceRemover"/> — узел дерева, залечивающий тело
  /// на месте удалённых граней. <paramref name="saveBody"/> — значение флага
  /// сохранения тела; при отказе повторите с противоположным значением или
  /// с другим набором граней.
  /// </summary>
  public Task<FaceRemoveResult> RemoveFacesAsync(IReadOnlyList<int> faceIndices, IReadOnlyList<Point3d> points, bool saveBody = true, string? name = null, CancellationToken ct = default)
    => _dispatcher.InvokeAsync<FaceRemoveResult>(() =>
    {
      // As with resize, either indices or points suffice; only both empty is an error.
      if (faceIndices is null || faceIndices.Count == 0)
      {
        if (points is null || points.Count == 0)
          throw new ArgumentException("Не задана ни одна грань.", nameof(faceIndices));
      }
      // The availability check runs before RemoveCore is entered, so a missing type normally
      // yields the readable message without a load failure.
      if (!KompasCapabilities.HasType("KompasAPI7.IFaceRemover") ||
          !KompasCapabilities.HasMember("KompasAPI7.ISurfaceContainer", "FaceRemovers"))
        throw new InvalidOperationException(KompasCapabilities.Unavailable("Удаление граней", _session.LastInfo?.MajorVersion ?? 0));
      try
      {
        // The catches below cover a type-load or member error raised while RemoveCore or RemoveOn
        // is being JIT-compiled.
        return RemoveCore(faceIndices, points, saveBody, name);
      }
      catch (TypeLoadException load)
      {
        throw new InvalidOperationException(KompasCapabilities.Unavailable("Удаление граней", _session.LastInfo?.MajorVersion ?? 0), load);
      }
      catch (MissingMemberException missing)
      {
        throw new InvalidOperationException(KompasCapabilities.Unavailable("Удаление граней", _session.LastInfo?.MajorVersion ?? 0), missing);
      }
    }, ct);

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private FaceRemoveResult RemoveCore(IReadOnlyList<int> faceIndices, IReadOnlyList<Point3d> points, bool saveBody, string? name)
  {
    // Unlike the other cores, this path releases the document and the top part it obtained, in the
    // finally below.
    var doc = _session.Application.ActiveDocument;
    object? top = null;
    try
    {
      var doc3d = doc as IKompasDocument3D
                  ?? throw new InvalidOperationException("Активный документ не является 3D-документом.");
      top = doc3d.TopPart;
      var part = top as IPart7
                 ?? throw new InvalidOperationException("Не удалось получить TopPart активного документа.");
      // top is released after RemoveOn returns or throws, so the part stays valid for the whole
      // operation.
      return RemoveOn(doc3d, part, faceIndices, points, saveBody, name);
    }
    finally
    {
      ComHelper.Release(top);
      ComHelper.Release(doc);
    }
  }

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private FaceRemoveResult RemoveOn(IKompasDocument3D doc3d, IPart7 top, IReadOnlyList<int> faceIndices, IReadOnlyList<Point3d> points, bool saveBody, string? name)
  {
    var container = top as ISurfaceContainer
                    ?? throw new InvalidOperationException("Деталь не приводится к ISurfaceContainer.");
    // The API5 objects live only for the index translation and are released right after it.
    if (points is null || points.Count == 0)
    {
      ksDocument3D? api5 = null;
      ksPart? partApi5 = null;
      try
      {
        (api5, partApi5) = Api5();
        points = FacePoints(partApi5, faceIndices);
      }
      finally
      {
        ComHelper.Release(partApi5);
        ComHelper.Release(api5);
      }
    }
    var refs = new List<object>(points.Count);
    object? box = null;
    IFaceRemover? remover = null;
    var saved = false;
    try
    {
      foreach (var p in points)
        refs.Add(FaceLookup.At(top, p.X, p.Y, p.Z) ?? throw new InvalidOperationException(
                   $"В точке ({p.X}; {p.Y}; {p.Z}) грань не найдена."));
      box = container.FaceRemovers;
      if (box is not IFaceRemovers set)
        throw new InvalidOperationException("FaceRemovers недоступен у этой детали.");
      remover = set.Add() ?? throw new InvalidOperationException("FaceRemovers.Add() вернул null.");
      remover.Faces = refs.ToArray();
      // The flag is passed as given; the summary advises retrying with the opposite value when
      // KOMPAS rejects the set.
      remover.SaveBody = saveBody;
      if (name is not null) remover.Name = name;
      // The rejection message includes the requested flag so the caller knows which value to flip.
      if (!remover.Update())
        throw new InvalidOperationException(
          "Удаление граней отвергнуто КОМПАС (saveBody=" + saveBody.ToString().ToLowerInvariant() + "). " +
          "Так бывает, когда соседние поверхности не замыкают тело на месте удалённых граней " +
          "(тело не удаётся залечить): попробуйте saveBody с противоположным значением " +
          "либо другой набор граней — например, вместе со смежными.");
      saved = true;
      // The flag is read back after Update, so the result carries both the requested and the
      // stored value. A COM error leaves the stored value null.
      bool? effective = null;
      try { effective = remover.SaveBody; }
      catch (COMException) { }
      doc3d.RebuildDocument();
      return new FaceRemoveResult(refs.Count, saveBody, effective);
    }
    finally
    {
      // узел остался в дереве только при Update() == true
      if (!saved && remover is not null)
        DeleteRemover(doc3d, remover);
      // Release order is node, then collection, then faces in reverse, the same as in the other
      // cores.
      ComHelper.Release(remover);
      ComHelper.Release(box);
      for (var i = refs.Count - 1; i >= 0; i--)
        ComHelper.Release(refs[i]);
    }
  }

  // Удаление несостоявшегося узла удаления граней из дерева построения.
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static void DeleteRemover(IKompasDocument3D doc3d, IFaceRemover rm)
  {
    IFeature7? feature = null;
    try
    {
      // This is the same cleanup as DeleteResizer; swallowing errors keeps the original failure
      // visible to the caller.
      feature = rm.Owner;
      feature?.Delete();
      doc3d.RebuildDocument();
    }
    catch (Exception)
    {
    }
    finally
    {
      ComHelper.Release(feature);
    }
  }

  /// <summary>
  /// Замена граней, заданных индексами из <c>list_faces</c> или точками:
  /// каждая грань заменяется ЦЕЛЕВОЙ гранью или плоскостью
  /// (<see cref="FaceReplaceTarget"/>) через <see cref="ISurfaceContainer.FaceReplacers"/>.
  /// </summary>
  public Task<FaceReplaceResult> ReplaceFacesAsync(
    IReadOnlyList<int> faceIndices,
    IReadOnlyList<Point3d> points,
    FaceReplaceTarget target,
    double offset = 0.0,
    bool beyond = false,
    string? name = null,
    CancellationToken ct = default)
    => _dispatcher.InvokeAsync<FaceReplaceResult>(() =>
    {
      // A target is mandatory; the face sources are validated below.
      ArgumentNullException.ThrowIfNull(target);
      if (faceIndices is null || faceIndices.Count == 0)
      {
        if (points is null || points.Count == 0)
          throw new ArgumentException("Не задана ни одна заменяемая грань.", nameof(faceIndices));
      }
      // Zero is a valid offset here, unlike the move distance. Only non-finite values are
      // rejected, and the sign is discarded later.
      if (!double.IsFinite(offset))
        throw new ArgumentException($"Отступ должен быть числом (получено {offset}).", nameof(offset));
      // наличие нового типа и члена в установленной версии КОМПАСа
      // проверяется до входа в метод, который их использует
      if (!KompasCapabilities.HasType("KompasAPI7.IFaceReplacer") ||
          !KompasCapabilities.HasMember("KompasAPI7.ISurfaceContainer", "FaceReplacers"))
        throw new InvalidOperationException(KompasCapabilities.Unavailable("Замена граней", _session.LastInfo?.MajorVersion ?? 0));
      try
      {
        // Type-load and member errors raised when ReplaceCore is compiled are mapped to the same
        // "not available" message below.
        return ReplaceCore(faceIndices, points, target, offset, beyond, name);
      }
      catch (TypeLoadException load)
      {
        throw new InvalidOperationException(KompasCapabilities.Unavailable("Замена граней", _session.LastInfo?.MajorVersion ?? 0), load);
      }
      catch (MissingMemberException missing)
      {
        throw new InvalidOperationException(KompasCapabilities.Unavailable("Замена граней", _session.LastInfo?.MajorVersion ?? 0), missing);
      }
    }, ct);

  /// <summary>
  /// <see cref="ReplaceFacesAsync"/> в рабочем потоке КОМПАСа. Тело вынесено в
  /// отдельный метод без встраивания, чтобы ошибка загрузки нового типа
  /// перехватывалась вызывающим кодом.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private FaceReplaceResult ReplaceCore(
    IReadOnlyList<int> faceIndices,
    IReadOnlyList<Point3d> points,
    FaceReplaceTarget target,
    double offset,
    bool beyond,
    string? name)
  {
    var doc3d = _session.Application.ActiveDocument as IKompasDocument3D
                ?? throw new InvalidOperationException("Активный документ не является 3D-документом.");
    var top = doc3d.TopPart
              ?? throw new InvalidOperationException("Не удалось получить TopPart активного документа.");
    var container = top as ISurfaceContainer
                    ?? throw new InvalidOperationException("Деталь не приводится к ISurfaceContainer.");

    // деталь API5 нужна для перевода индексов граней и цели по индексу
    ksPart? partApi5 = null;
    // The API5 part is needed when faces come by index or the target is an index; otherwise
    // partApi5 stays null and ResolveTarget never uses it.
    if (points is null || points.Count == 0 || target is FaceReplaceTarget.FaceIndex)
      (_, partApi5) = Api5();
    // ??= covers only null; the next line handles an empty list together with non-empty indices,
    // so both forms reach translation.
    points ??= FacePoints(partApi5, faceIndices);
    if (points.Count == 0 && faceIndices is not null && faceIndices.Count > 0)
      points = FacePoints(partApi5, faceIndices);

    // грани находятся по точкам на них
    var refs = new List<object>(points.Count);
    object? target3d = null;
    object? box = null;
    IFaceReplacer? replacer = null;
    var saved = false;
    try
    {
      foreach (var p in points)
        refs.Add(FaceLookup.At(top, p.X, p.Y, p.Z) ?? throw new InvalidOperationException(
                   $"Заменяемая грань в точке ({p.X}; {p.Y}; {p.Z}) не найдена."));
      // The target is resolved after the replaced faces, so a missing replaced face is reported
      // first.
      target3d = ResolveTarget(top, partApi5, target);
      box = container.FaceReplacers;
      if (box is not IFaceReplacers set)
        throw new InvalidOperationException("FaceReplacers недоступен у этой детали.");
      replacer = set.Add() ?? throw new InvalidOperationException("FaceReplacers.Add() вернул null.");
      replacer.BaseObjects = refs.ToArray();
      // One target serves every replaced face in the set.
      replacer.NewObjects = new[] { target3d };
      // модуль отступа хранится отдельно от стороны (OffsetDirection), как у FaceMover
      replacer.Offset = Math.Abs(offset);
      replacer.OffsetDirection = beyond;
      if (name is not null) replacer.Name = name;
      if (!replacer.Update())
        throw new InvalidOperationException(
          $"Замена граней отвергнута КОМПАС ({target.Describe()}, отступ {offset} мм). " +
          "Так бывает, когда цель не перекрывает заменяемые грани или результат распадается " +
          "на несколько тел; попробуйте другой отступ, сторону (beyond) или цель покрупнее.");
      saved = true;
      // This is read right after a successful Update and before the rebuild, and is passed through
      // to the result unchanged.
      var nextAvailable = replacer.IsNextSolutionAvailable;
      doc3d.RebuildDocument();
      // The expectation is computed from the first replaced face's point only.
      var (axis, planePosition, observed) = PlaneExpectation(target, points[0], offset, beyond);
      return new FaceReplaceResult(refs.Count, target.Describe(), offset, nextAvailable, axis, planePosition, observed);
    }
    finally
    {
      // узел остался в дереве только при Update() == true
      if (!saved && replacer is not null)
        DeleteReplacer(doc3d, replacer);
      ComHelper.Release(replacer);
      ComHelper.Release(box);
      // target3d is released along with the node, whatever kind of target it was.
      ComHelper.Release(target3d);
      for (var i = refs.Count - 1; i >= 0; i--)
        ComHelper.Release(refs[i]);
    }
  }

  /// <summary>
  /// Ось нормали, координата грани <paramref name="face"/> по этой оси и
  /// смещение <c>знак·(beyond ? -1 : 1)·|отступ|</c>, если цель — базовая
  /// плоскость; иначе, или при координате грани около нуля, — пусто.
  /// </summary>
  private static (CoordinateAxis? axis, double? planePosition, double? observed) PlaneExpectation(
    FaceReplaceTarget target, Point3d face, double offset, bool beyond)
  {
    // Only base-plane targets get an expectation; face targets return three nulls.
    if (target is not FaceReplaceTarget.Plane plane)
      return (null, null, null);
    // The axis is the plane's normal, and the face point's coordinate on that axis becomes
    // planePosition.
    var axis = BasePlanes.ToNormalAxis(plane.Which);
    double coordinate = axis switch
    {
      CoordinateAxis.X => face.X,
      CoordinateAxis.Y => face.Y,
      _ => face.Z
    };
    // A face within 1e-9 of zero would give a sign of 0, so no expectation is returned.
    if (Math.Abs(coordinate) < 1e-9)
      return (null, null, null);
    // Example: plane normal Z, face at z=10, offset 3, beyond false gives (Z, 10, 3); beyond true
    // gives (Z, 10, -3). A face at z=-10 with beyond false gives (Z, -10, -3).
    var sign = Math.Sign(coordinate) * (beyond ? -1 : 1);
    return (axis, coordinate, sign * Math.Abs(offset));
  }

  /// <summary>
  /// Объект цели замены: существующая грань по точке, грань по индексу
  /// или базовая плоскость детали.
  /// </summary>
  private static object ResolveTarget(IPart7 top, ksPart? part5, FaceReplaceTarget target)
  {
    switch (target)
    {
      // A face target is found by a point on it, exactly like the replaced faces.
      case FaceReplaceTarget.Face face:
        return FaceLookup.At(top, face.Point.X, face.Point.Y, face.Point.Z)
               ?? throw new InvalidOperationException(
                 $"Целевая грань в точке ({face.Point.X}; {face.Point.Y}; {face.Point.Z}) не найдена.");
      // An index target needs the API5 part that ReplaceCore acquired for this case.
      case FaceReplaceTarget.FaceIndex fi:
        return ResolveTargetByIndex(top, part5, fi.Index);
      case FaceReplaceTarget.Plane plane:
        // A base plane is taken from the part's default objects; the value from BasePlanes is cast
        // to the 3D object-type enum.
        return top.get_DefaultObject((Kompas6Constants3D.ksObj3dTypeEnum)BasePlanes.ToObj3dType(plane.Which))
               ?? throw new InvalidOperationException(
                 $"Базовая плоскость {plane.Which} у детали не найдена.");
      default:
        throw new ArgumentOutOfRangeException(nameof(target), target, "Неизвестный вид цели.");
    }
  }

  /// <summary>
  /// Цель — грань по индексу <c>[i]</c>: грань находится по точке на ней
  /// через <see cref="FaceLookup.At"/>.
  /// </summary>
  private static object ResolveTargetByIndex(IPart7 top, ksPart? part5, int index)
  {
    // A null part5 is reported explicitly rather than passed on to the translation.
    var points = FacePoints(
      part5 ?? throw new InvalidOperationException("Деталь API5 недоступна для перевода индекса грани."),
      new[] { index });
    // An index that yields no point is reported as a missing target.
    if (points.Count == 0)
      throw new InvalidOperationException($"Целевая грань [{index}] не найдена.");
    return FaceLookup.At(top, points[0].X, points[0].Y, points[0].Z)
           ?? throw new InvalidOperationException($"Целевая грань [{index}] недоступна по своей точке.");
  }

  /// <summary>Точки на самих гранях по индексам; середина параметрической области — лишь если такой точки нет.</summary>
  private static IReadOnlyList<Point3d> FacePoints(ksPart part, IReadOnlyList<int> indices)
    => ModelInspectionService.FaceAddressPoints(part, indices).Select(a => new Point3d(a.X, a.Y, a.Z)).ToList();

  // Удаление несостоявшегося узла FaceReplacer из дерева построения.
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static void DeleteReplacer(IKompasDocument3D doc3d, IFaceReplacer rp)
  {
    IFeature7? feature = null;
    try
    {
      feature = rp.Owner;
      feature?.Delete();
      doc3d.RebuildDocument();
    }
    catch (Exception)
    {
    }
    finally
    {
      ComHelper.Release(feature);
    }
  }

  // Удаление несостоявшегося узла FaceMover из дерева построения.
  private static void DeleteNode(IKompasDocument3D doc3d, FaceMover fm)
  {
    // Same cleanup pattern as the other Delete methods, but for FaceMover; called from MoveOne's
    // catch before the rethrow.
    IFeature7? feature = null;
    try
    {
      feature = fm.Owner;
      feature?.Delete();
      doc3d.RebuildDocument();
    }
    catch (Exception)
    {
      // узел не удалось удалить — он остаётся в дереве
    }
    finally
    {
      ComHelper.Release(feature);
    }
  }

  /// <summary>
  /// Returns the API5 document and its top part. The caller owns both and must release them.
  /// </summary>
  private (ksDocument3D? doc3d, ksPart part) Api5()
  {
    object? raw = null;
    try
    {
      raw = _session.Kompas.ActiveDocument3D();
      if (raw is not ksDocument3D doc3d)
        throw new InvalidOperationException("Нет активного 3D-документа (API5).");
      // The top part of the active API5 document is the part the index translation works on.
      var rootRaw = doc3d.GetPart((int)Kompas6Constants3D.Part_Type.pTop_Part);
      if (rootRaw is not ksPart part)
      {
        // The object returned for the top part is released when it is not a ksPart, so it does not
        // leak on this error.
        ComHelper.Release(rootRaw);
        throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
      }
      raw = null;   // документ передаётся вызывающему
      return (doc3d, part);
    }
    finally
    {
      // raw is non-null here only on failure paths; releasing it frees the document when no tuple
      // is returned.
      ComHelper.Release(raw);
    }
  }
}
