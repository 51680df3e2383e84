using System.Runtime.InteropServices;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Query;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using KompasAPI7;
using Kompas6Cnst = Kompas6Constants;
using IInsertionFragment = KompasAPI7.IInsertionFragment;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Построение и правка 3D-модели детали КОМПАС-3D: удаление и переименование узлов
/// дерева построения, перестроение детали, создание и вставка 2D-фрагментов.
/// Все пишущие вызовы идут через <see cref="KompasDispatcher"/>.
/// </summary>
public sealed partial class PartModeler : IDisposable {

	/// <summary>
	/// Удаляет узлы вершинного дерева по индексам — от больших к меньшим, чтобы индексы
	/// ещё не удалённых узлов не сдвигались, — и перестраивает деталь.
	/// </summary>
	public Task<BatchDeleteResult> DeleteByTreeIndexAsync(IReadOnlyList<int> indices, CancellationToken ct = default) {
		return _dispatcher.InvokeAsync(() => {
			ArgumentNullException.ThrowIfNull(indices);
			// Duplicates are dropped so a repeated index is deleted once; descending order means
			// deleting a node never shifts the index of a node still to be deleted, e.g. [2, 5, 2]
			// becomes [5, 2].
			List<int> ordered = indices.Distinct().OrderByDescending(i => i).ToList();
			if (ordered.Count == 0) {
				throw new ArgumentException("Нужен хотя бы один индекс узла дерева.", nameof(indices));
			}

			using ComScope scope = new();
			ksDocument3D the3d = scope.Own<ksDocument3D>(ActiveDoc3D());
			ksPart part = scope.Own<object>(the3d.GetPart((int)Kompas6Constants3D.Part_Type.pTop_Part)) as ksPart
				?? throw new InvalidOperationException("Не удалось получить вершинный компонент.");
			ksFeature? tree = scope.Own<object>(part.GetFeature()) as ksFeature;
			ksFeatureCollection subfeatures = scope.Own<object>(tree?.SubFeatureCollection(true, false)) as ksFeatureCollection
				?? throw new InvalidOperationException("Дерево построения недоступно.");

			int count = subfeatures.GetCount();
			// All indices are checked against the tree before anything is deleted, so one bad
			// index rejects the whole batch with no partial change.
			List<int> out_of_range = ordered.Where(i => i < 0 || i >= count).ToList();
			if (out_of_range.Count > 0) {
				throw new ArgumentOutOfRangeException(nameof(indices),
					$"Индексы узлов вне диапазона [0; {count - 1}]: {string.Join(", ", out_of_range)}. "
					+ "Сверьтесь с describe_model(sections=tree).");
			}

			// Entities are gathered in a first pass, before any deletion, because deleting one
			// node can change the collection that later indices refer to.
			List<(int Index, string Name, ksEntity Entity)> targets = new(ordered.Count);
			foreach (int index in ordered) {
				using ComScope node_scope = new();
				ksFeature? feature = node_scope.Own<Kompas6API5.Feature>(subfeatures.GetByIndex(index));
				if (feature is null) {
					continue;
				}
				// Nodes whose GetObject does not yield an ksEntity are not added to targets and
				// are reported later as unreadable.
				if (scope.Own<object>(feature.GetObject()) is ksEntity entity) {
					targets.Add((index, SafeFeatureName(feature), entity));
				}
			}

			List<string> lines = new(ordered.Count);
			int deleted = 0;
			foreach ((int index, string node_name, ksEntity entity) in targets) {
				string label = node_name.Length == 0
					? $"Узел #{index}"
					: $"Узел #{index} «{node_name}»";
				try {
					// A FALSE result is recorded rather than thrown, so one failed node does not
					// stop the rest of the batch and the count stays accurate.
					if (the3d.DeleteObject(entity)) {
						lines.Add(label);
						deleted++;
					} else {
						lines.Add(label + " — удалить не удалось: DeleteObject вернул FALSE (объект уже снесён "
							+ "каскадом соседнего удаления?)");
					}
				} catch (COMException e) {
					lines.Add(label + " — удалить не удалось: " + e.Message);
				}
			}

			// Indices that never produced a target are reported as skipped, so every requested
			// index appears in the result lines.
			HashSet<int> resolved = targets.Select(target => target.Index).ToHashSet();
			foreach (int index in ordered.Where(i => !resolved.Contains(i))) {
				lines.Add($"Узел #{index} — прочитать не удалось, пропущен");
			}

			// The rebuild runs once after all deletions, even if every deletion failed.
			the3d.RebuildDocument();
			ForgetGone(TreeNodeNames());
			return new BatchDeleteResult(deleted, lines);
		}, ct);
	}

	/// <summary>Имена узлов вершинного дерева по порядку; <c>null</c> — дерево прочитать
	/// не удалось.</summary>
	private List<string>? TreeNodeNames() {
		object? tree = null;
		ksFeatureCollection? subfeatures = null;
		ksPart? part = null;
		ksDocument3D? the3d = null;
		try {
			the3d = ActiveDoc3D();
			part = the3d.GetPart((int)Kompas6Constants3D.Part_Type.pTop_Part) as ksPart;
			if (part is null) {
				return null;
			}
			tree = part.GetFeature();
			// Falls back to treating the part itself as the feature when GetFeature gives no
			// ksFeature.
			object? subResult = (tree as ksFeature ?? (object)part as ksFeature)?.SubFeatureCollection(true, false);
			if (subResult is not ksFeatureCollection listed) {
				return null;
			} else {
				subfeatures = listed;
			}
			List<string> names = new();
			// GetCount is re-read each iteration; the collection is not modified here, so this
			// only costs extra calls.
			for (int index = 0; index < subfeatures.GetCount(); ++index) {
				ksFeature? child = subfeatures.GetByIndex(index);
				if (child is not null) {
					try {
						// A null name is stored as an empty string so the list stays aligned
						// one-to-one with tree positions.
						names.Add(child.name ?? "");
					} catch (COMException) {
						// A failure on any single node discards the whole list, because a partial
						// list would make the before/after comparison report false cascades.
						return null;
					} finally {
						ReleaseCom(child);
					}
				}
			}
			return names;
		} catch (COMException) {
			return null;
		} finally {
			ReleaseCom(subfeatures);
			ReleaseCom(tree);
			ReleaseCom(part);
			ReleaseCom(the3d);
		}
	}

	/// <summary>
	/// Текст о каскадном удалении — пустая строка, когда сказать нечего: дерево до или
	/// после не прочиталось либо кроме самого удалённого узла (и его помощника) ничего
	/// не пропало. Имена сравниваются с учётом повторов.
	/// </summary>
	public static string CascadeText(
		IReadOnlyList<string>? before,
		IReadOnlyList<string>? after,
		string own,
		bool ownHelper) {
		if (before is null || after is null) {
			return "";
		}

		// Names are counted as a multiset, so two nodes with the same name are matched separately;
		// e.g. before [A, A, B] and after [A] leave [A, B] as gone.
		Dictionary<string, int> left = after
			.GroupBy(named => named)
			.ToDictionary(group => group.Key, group => group.Count());
		List<string> gone = new();
		foreach (string name in before) {
			if (left.TryGetValue(name, out int remaining) && remaining > 0) {
				left[name] = remaining - 1;
			} else {
				gone.Add(name);
			}
		}

		// The node removed on purpose is taken out of the gone list; the comparison is trimmed
		// because tree names may differ in surrounding spaces.
		int own_index = gone.FindIndex(name => name.Trim() == own.Trim());
		if (own_index >= 0) {
			gone.RemoveAt(own_index);
		} else if (gone.Count > 0) {
			gone.RemoveAt(0);
		}
		// The helper removed together with the node is also not a cascade; it is assumed to be the
		// next gone entry.
		if (ownHelper && gone.Count > 0) {
			gone.RemoveAt(0);
		}

		// The count is taken before unnamed nodes are filtered out, so it includes nameless nodes
		// that are not listed by name.
		int count = gone.Count;
		if (count <= 0) {
			return "";
		}

		List<string> names = gone
			.Where(name => name.Length > 0)
			.Select(name => "«" + name.Trim() + "»")
			.ToList();
		return $" Каскадом удалено ещё {count}: "
			+ (names.Count > 0 ? string.Join(", ", names) : "узлы без имени")
			+ " — они опирались на удалённый объект; их хендлы больше не действуют.";
	}

	private string DeleteCore(string id) {
		bool is_sketch = _sketches.TryGetValue(id, out SketchEntry? sketch);
		if (!is_sketch && !_features.ContainsKey(id)) {
			throw Unknown(id, null);
		}

		FeatureEntry? feature = is_sketch ? null : _features[id];
		ksEntity doomed = is_sketch ? sketch!.Entity : feature!.Entity;
		string kind = is_sketch ? "Эскиз" : "Операция";
		string name = SafeName(doomed);
		if (is_sketch) {
			// The sketch is closed before it is deleted; it is also closed when the tree read or
			// the deletion then fails.
			CloseSketchCore(id, sketch!);
		}
		// before читается до DeleteObject: после удаления дерево уже обрезано каскадом.
		List<string>? before = TreeNodeNames();
		ksDocument3D the3d = ActiveDoc3D();
		// On FALSE the entry stays in _sketches/_features, so the handle remains registered for
		// another attempt.
		if (!the3d.DeleteObject(doomed)) {
			throw new InvalidOperationException(
				kind + " " + id + " не удалена: DeleteObject вернул FALSE. Объект уже удалён "
				+ "или занят другой операцией?");
		}

		string? helper = null;
		bool made_helper;
		if (is_sketch) {
			// The sketch's own offset plane is deleted after the sketch itself, since the sketch
			// depends on the plane; a failed plane deletion is not an error, it is just not
			// mentioned.
			if (sketch!.OwnedPlane is { } own_plane) {
				if (the3d.DeleteObject(own_plane)) {
					helper = "смещённой плоскостью";
				}
				ReleaseCom(own_plane);
			}
			ReleaseCom(sketch.Definition);
			_sketches.Remove(id);
		} else {
			if (feature!.OwnedEntity is { } own_node) {
				if (the3d.DeleteObject(own_node)) {
					helper = "точкой размещения";
				}
				ReleaseCom(own_node);
			}
			_features.Remove(id);
		}

		// The entity is released only after every DeleteObject call that needed it, and the handle
		// is unregistered before the rebuild.
		ReleaseCom(doomed);
		the3d.RebuildDocument();
		string result = name.Length == 0
			? kind + " " + id
			: $"{kind} {id} «{name}»";
		made_helper = helper is not null;
		if (made_helper) {
			result += " (вместе с " + helper + ")";
		}
		// The tree after the change is read only after the rebuild, so cascaded removals made by
		// the rebuild are counted; made_helper tells CascadeText to discount one more gone node.
		List<string>? after = TreeNodeNames();
		ForgetGone(after);
		return result + CascadeText(before, after, name, made_helper);
	}

	/// <summary>
	/// Снимает с учёта и освобождает хендлы, чьих объектов нет среди узлов дерева <paramref name="after"/>
	/// (удалены вместе с узлом или каскадом); сверка по имени объекта. <c>null</c> — дерево не
	/// прочиталось, хендлы остаются.
	/// </summary>
	private void ForgetGone(IReadOnlyList<string>? after) {
		if (after is null) {
			return;
		}
		HashSet<string> live = after.Select(name => name.Trim()).ToHashSet();
		foreach (string id in _sketches.Keys.Where(id => !live.Contains(SafeName(_sketches[id].Entity).Trim())).ToList()) {
			ReleaseEntry(_sketches[id]);
			_sketches.Remove(id);
		}
		foreach (string id in _features.Keys.Where(id => !live.Contains(SafeName(_features[id].Entity).Trim())).ToList()) {
			ReleaseEntry(_features[id]);
			_features.Remove(id);
		}
	}

	/// <summary>
	/// Renames a canonical construction by its normative id.
	/// </summary>
	/// <param name="id">Canonical id of an existing sketch or feature.</param>
	/// <param name="name">Normalized canonical name.</param>
	/// <param name="ct">Cancellation observed before the write is queued.</param>
	public Task<FeatureRenameResult> RenameAsync(string id, string name,
		CancellationToken ct = default) {
		return _dispatcher.InvokeAsync(() => {
			// The name is validated before anything is looked up or written, so an invalid name
			// changes nothing.
			string wanted = FeatureRename.Require(name, nameof(name));
			bool was_sketch = _sketches.TryGetValue(id, out SketchEntry? sketch);
			FeatureEntry? feature = null;
			if (!was_sketch) {
				_features.TryGetValue(id, out feature);
			}
			if (!was_sketch && feature is null) {
				throw Unknown(id, null);
			}
			ksEntity entity = was_sketch ? sketch!.Entity : feature!.Entity;
			string kind = was_sketch ? "Эскиз" : "Операция";
			ksDocument3D the3d = ActiveDoc3D();
			try {
				return RenameEntity(the3d, entity, kind + " " + id, wanted);
			} finally {
				ReleaseCom(the3d);
			}
		}, ct);
	}

	/// <summary>
	/// Переименование узла вершинного дерева по индексу, а не по id: у помощников
	/// (смещённые плоскости, точки размещения) хендлов нет, а имя в дереве есть.
	/// После записи имя узла перечитывается из дерева и сверяется с заданным.
	/// </summary>
	public Task<FeatureRenameResult> RenameByTreeIndexAsync(int index, string name, CancellationToken ct = default) {
		return _dispatcher.InvokeAsync(() => {
			string wanted = FeatureRename.Require(name, nameof(name));
			if (index < 0) {
				throw new ArgumentOutOfRangeException(nameof(index),
					"Индекс узла дерева не может быть отрицательным. Сверьтесь с "
					+ "describe_model(sections=tree).");
			}

			ksDocument3D the3d = ActiveDoc3D();
			ksPart? part = null;
			object? tree = null;
			ksFeatureCollection? subfeatures = null;
			try {
				part = the3d.GetPart((int)Kompas6Constants3D.Part_Type.pTop_Part) as ksPart
					?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
				tree = part.GetFeature();
				// Same fallback as in TreeNodeNames: the part itself is tried when GetFeature
				// returns no ksFeature.
				object? subResult = (tree as ksFeature ?? (object)part as ksFeature)?.SubFeatureCollection(true, false);
				if (subResult is not ksFeatureCollection listed) {
					throw new InvalidOperationException("Дерево построения недоступно.");
				} else {
					subfeatures = listed;
				}

				int count = subfeatures.GetCount();
				// Negative indices were rejected earlier; only the upper bound needs the tree.
				if (index >= count) {
					throw new ArgumentOutOfRangeException(nameof(index),
						$"Индекс узла вне диапазона [0; {count - 1}]. Сверьтесь с describe_model(sections=tree).");
				}

				ksEntity? entity = null;
				string node_name;
				Kompas6API5.Feature? child = subfeatures.GetByIndex(index);
				try {
					if (child is null) {
						throw new InvalidOperationException($"Узел #{index} прочитать не удалось.");
					}
					node_name = SafeFeatureName(child);
					object owner = child.GetObject();
					// Only the ksEntity case keeps the object; any other returned object is
					// released at once because nothing else will release it.
					entity = owner as ksEntity;
					if (entity is null) {
						ReleaseCom(owner);
					}
				} finally {
					// The child feature is released here, but subfeatures is kept so the node can
					// be read again after the rename.
					ReleaseCom(child);
				}
				if (entity is null) {
					throw new InvalidOperationException(
						$"Узел #{index} не отдал объект (GetObject) — переименовывать нечего. "
						+ "Такие узлы (например, вспомогательные) правятся только в самой модели.");
				}

				string target = node_name.Length == 0
					? $"Узел #{index}"
					: $"Узел #{index} «{node_name}»";
				try {
					FeatureRenameResult result = RenameEntity(the3d, entity, target, wanted);
					// Имя узла перечитывается из дерева: расхождение с заданным — ошибка.
					string? produced = TreeNodeName(subfeatures, index);
					// When the tree cannot be read again, the result from RenameEntity stands as
					// it is, without the confirmation flag.
					if (produced is null) {
						return result;
					} else {
						// The comparison is ordinal, so a difference in case or spacing made by
						// the CAD system counts as a rejected rename.
						if (!string.Equals(produced, wanted, StringComparison.Ordinal)) {
							throw new InvalidOperationException(
								FeatureRename.RejectedText(target, wanted, produced));
						}
						// Confirmation from the tree overrides any note that RenameEntity added.
						return result with { Note = null, Confirmed = true };
					}
				} finally {
					ReleaseCom(entity);
				}
			} finally {
				ReleaseCom(subfeatures);
				ReleaseCom(tree);
				ReleaseCom(part);
				ReleaseCom(the3d);
			}
		}, ct);
	}

	private static FeatureRenameResult RenameEntity(
		ksDocument3D doc3d,
		ksEntity entity,
		string target,
		string wanted) {
		string before = SafeName(entity);
		entity.name = wanted;
		// The rebuild comes before the read-back, so the name is confirmed as it is after the
		// rebuild, not just as it was set.
		doc3d.RebuildDocument();
		return FeatureRename.Confirm(target, before, wanted, ReadName(entity), OwnTreeName(entity));
	}

	/// <summary><c>ksFeature.name</c> узла дерева, принадлежащего объекту; <c>null</c> —
	/// прочитать не удалось.</summary>
	private static string? OwnTreeName(ksEntity entity) {
		object? raw = null;
		try {
			raw = entity.GetFeature();
			// Returns null when the entity has no tree node, so the caller can tell "no node"
			// apart from an empty name.
			return raw as ksFeature is { } feature ? feature.name : null;
		} catch (COMException) {
			return null;
		} finally {
			ReleaseCom(raw);
		}
	}

	private static string? ReadName(ksEntity entity) {
		try {
			return entity.name;
		} catch (COMException) {
			return null;
		}
	}

	/// <summary>
	/// Имя узла вершинного дерева по индексу. <c>null</c> — узел или дерево прочитать не
	/// вышло, и сверять не с чем.
	/// </summary>
	private static string? TreeNodeName(ksFeatureCollection tree, int index) {
		object? child = null;
		try {
			child = tree.GetByIndex(index);
			return child as ksFeature is { } feature ? feature.name : null;
		} catch (COMException) {
			return null;
		} finally {
			ReleaseCom(child);
		}
	}

	private static string SafeFeatureName(ksFeature feature) {
		try {
			return feature.name ?? "";
		} catch (COMException) {
			return "";
		}
	}

	private static string SafeName(ksEntity entity) {
		try {
			return entity.name ?? "";
		} catch (COMException) {
			return "";
		}
	}

	// ------------------------------------------------------------------
	// Перестроение
	// ------------------------------------------------------------------

	/// <summary>Перестроить активную деталь.</summary>
	public Task RebuildAsync(CancellationToken ct = default) {
		return _dispatcher.InvokeAsync(() => {
			ActiveDoc3D().RebuildDocument();
		}, ct);
	}

	/// <summary>
	/// Создаёт фрагмент из примитивов и сохраняет его в <c>path</c>.
	/// </summary>
	public Task<FragmentResult> CreateFragmentAsync(
		IReadOnlyList<SketchEntity> entities,
		string path,
		CancellationToken ct = default) {
		return _dispatcher.InvokeAsync(() => CreateFragmentCore(entities, path), ct);
	}

	/// <summary>
	/// Вставляет фрагмент из файла в активный 2D-документ.
	/// </summary>
	public Task<FragmentPlacement> PlaceFragmentAsync(
		string path,
		double x,
		double y,
		double angle,
		double scale,
		FragmentPlaceMode mode,
		string name,
		bool mirror,
		CancellationToken ct = default) {
		return _dispatcher.InvokeAsync(
			() => PlaceFragmentCore(path, x, y, angle, scale, mode, name, mirror),
			ct);
	}

	/// <summary>
	/// Собирает из переданных примитивов фрагмент и сохраняет его в <c>path</c>.
	/// </summary>
	private FragmentResult CreateFragmentCore(
		IReadOnlyList<SketchEntity> entities,
		string path) {
		ArgumentNullException.ThrowIfNull(entities);
		if (entities.Count == 0) {
			throw new ArgumentException(
				"Список примитивов пуст — во фрагменте нечего строить.",
				nameof(entities));
		}

		string full = OutputPath.Prepare(path, nameof(path));
		object raw = _session.Kompas.Document2D();
		if (raw is not ksDocument2D doc2d) {
			ReleaseCom(raw);
			throw new InvalidOperationException("Document2D() вернул не ksDocument2D — фрагмент строить нечем.");
		}
		ksDocumentParam? param = null;
		bool created = false;
		bool closed_ok = false;
		try {
			param = NewParam<ksDocumentParam>(Kompas6Cnst.StructType2DEnum.ko_DocumentParam);
			param.Init();
			param.type = (short)Kompas6Cnst.DocType.lt_DocFragment;
			// A value of 1 creates the document without showing it; it must therefore always be
			// closed below, or it stays hidden in the process.
			param.regime = DocRegimeBlind; // невидимый режим
			if (!doc2d.ksCreateDocument(param)) {
				throw new InvalidOperationException("ksCreateDocument(фрагмент) вернул FALSE — документ не создан.");
			}
			created = true;

			// Примитивы собираются в группу, чтобы затем взять её габарит.
			int group_ref = doc2d.ksNewGroup(GroupModel);
			try {
				for (int i = 0; i < entities.Count; i++) {
					SketchEntity entity = entities[i]
						?? throw new ArgumentException($"Примитив [{i}] пустой.", nameof(entities));
					try {
						AddEntityCore(doc2d, entity, null);
					} catch (Exception e) {
						throw new InvalidOperationException(
							$"Примитив [{i}] ({entity.Kind.ToString().ToLowerInvariant()}) не построен: {e.Message}",
							e);
					}
				}
			} finally {
				// The group is always ended, even when a primitive fails, so the document is not
				// left with an open group.
				doc2d.ksEndGroup();
			}

			(double MinX, double MinY, double MaxX, double MaxY)? gabarit =
				group_ref == 0 ? null : GabaritOf(doc2d, group_ref);
			if (!doc2d.ksSaveDocument(full)) {
				throw new InvalidOperationException(
					"ksSaveDocument(«" + full + "») вернул FALSE — фрагмент не записан. Проверьте, что файл "
					+ "не открыт другим документом и путь доступен на запись.");
			}
			// The document is closed only after a successful save; a failed save leaves closed_ok
			// false and the finally block closes it.
			closed_ok = doc2d.ksCloseDocument();
			if (!closed_ok) {
				throw new InvalidOperationException(
					"Фрагмент сохранён в «" + full + "», но не закрылся (ksCloseDocument вернул FALSE): невидимый "
					+ "документ остался в процессе КОМПАС. Файл на диске верен, повторять не нужно.");
			}
			return new FragmentResult(entities.Count, gabarit, full);
		} finally {
			// The fallback close runs only for a document that was created here and not yet
			// closed, so a close that already succeeded is never repeated.
			if (created && !closed_ok) {
				// Созданный невидимый документ не должен остаться открытым.
				try {
					doc2d.ksCloseDocument();
				} catch {
					// Закрыть повторно не вышло — больше сделать нечего.
				}
			}
			ReleaseCom(param);
			ReleaseCom(doc2d);
		}
	}

	/// <summary>
	/// Вставляет фрагмент <paramref name="path"/> в активный 2D-документ КОМПАС.
	/// </summary>
	/// <param name="path">Путь к фрагменту на диске (.frw).</param>
	/// <param name="x">X точки вставки, мм — в координатах активного документа.</param>
	/// <param name="y">Y точки вставки, мм.</param>
	/// <param name="angle">Угол поворота, градусы.</param>
	/// <param name="scale">Масштаб вставки, > 0.</param>
	/// <param name="mode">Режим вставки.</param>
	/// <param name="name">
	/// Имя определения вставки. Пустое значение — имя берётся из имени файла (без
	/// расширения).
	/// </param>
	/// <param name="mirror">
	/// Отразить вставку зеркально после вставки (<c>true</c>) — через
	/// <c>IKompasDocument2D1.SymmetryObjects</c>. Положение уточняется перечиткой
	/// (<c>IInsertionFragment.GetPlacement</c>) — после симметрии точка привязки и
	/// угол уже иные.
	/// </param>
	private FragmentPlacement PlaceFragmentCore(
		string path,
		double x,
		double y,
		double angle,
		double scale,
		FragmentPlaceMode mode,
		string name,
		bool mirror) {
		if (string.IsNullOrWhiteSpace(path)) {
			throw new ArgumentException("Путь к фрагменту не задан.", nameof(path));
		}

		string full = Path.GetFullPath(path);
		if (!File.Exists(full)) {
			throw new FileNotFoundException("Фрагмент не найден: " + full, full);
		}

		// A scale of zero or below is rejected before the target document is touched.
		if (scale <= 0) {
			throw new ArgumentOutOfRangeException(
				nameof(scale),
				scale,
				"Масштаб вставки должен быть больше нуля.");
		}

		// Whether the mode allows mirroring is checked before any document is changed.
		FragmentPlaceModes.RequireMirrorable(mode, mirror);

		// Файл держится открытым на чтение, пока идёт вставка.
		using FileStream file = OpenWhileReading(full);
		object raw = _session.Application.ActiveDocument;
		if (raw is not IKompasDocument2D target2d) {
			ComHelper.Release(raw);
			throw new InvalidOperationException(
				"Нет активного 2D-документа. Фрагмент кладут в чертёж или другой фрагмент — создайте его "
				+ "(document_create type=drawing|fragment) или откройте (document_open).");
		}
		try {
			return PlaceInto(target2d, full, x, y, angle, scale, mode, name, mirror);
		} finally {
			ComHelper.Release(raw);
		}
	}

	private FragmentPlacement PlaceInto(
		IKompasDocument2D target2d,
		string full,
		double x,
		double y,
		double angle,
		double scale,
		FragmentPlaceMode mode,
		string name,
		bool mirror) {
		EnsureActive(target2d);
		// In Explode mode no insertion object is created, so there are no references to compare;
		// null also tells FinishPlacement to skip the search and the rollback.
		HashSet<int>? before = mode == FragmentPlaceMode.Explode ? null : CollectInsertionReferences(target2d);
		// The fragment interface comes from the API5 active document, which is why EnsureActive
		// first makes sure the target is the active one.
		object raw = _session.Kompas.ActiveDocument2D();
		if (raw is not ksDocument2D doc2d) {
			ReleaseCom(raw);
			throw new InvalidOperationException("Активный 2D-документ исчез до вставки — повторите вызов.");
		}

		object? fragment_raw = null;
		ksPlacementParam? placement = null;
		try {
			fragment_raw = doc2d.GetFragment();
			if (fragment_raw is not ksFragment fragment) {
				throw new InvalidOperationException("GetFragment() вернул не ksFragment — вставлять нечем.");
			}
			placement = NewParam<ksPlacementParam>(Kompas6Cnst.StructType2DEnum.ko_PlacementParam);
			placement.Init();
			placement.xBase = x;
			placement.yBase = y;
			placement.angle = angle;
			placement.scale_ = scale;
			if (mode == FragmentPlaceMode.Explode) {
				// Explode mode reads the primitives straight into the document instead of creating
				// a definition and an insertion.
				if (fragment.ksReadFragment(full, false, placement) == 0) {
					throw new InvalidOperationException(
						"ksReadFragment(«" + full + "») вернул 0 — содержимое фрагмента не вчитано. Проверьте, "
						+ "что файл открывается в КОМПАС и не пуст.");
				}
			} else {
				string definition_name = string.IsNullOrWhiteSpace(name)
					? Path.GetFileNameWithoutExtension(full)
					: name.Trim();
				int definition = fragment.ksFragmentDefinition(full, definition_name, FragmentPlaceModes.InsertionType(mode));
				if (definition == 0) {
					throw new InvalidOperationException(
						"ksFragmentDefinition(«" + full + "») вернул 0 — определение вставки не создано.");
				}
				if (fragment.ksInsertFragment(definition, false, placement) == 0) {
					throw new InvalidOperationException(
						"ksInsertFragment вернул 0 — вставка не построена (файл «" + full + "» найден, но КОМПАС "
						+ "его не принял).");
				}
			}
		} finally {
			ReleaseCom(placement);
			ReleaseCom(fragment_raw);
			ReleaseCom(doc2d);
		}

		// The COM objects used for the insertion are released before this step; x, y and angle are
		// passed by ref so a mirror can replace them with the final placement.
		Drawing2dContent content = FinishPlacement(target2d, full, mirror, before, ref x, ref y, ref angle);
		return new FragmentPlacement(mode, full, name, x, y, angle, scale, mirror, content);
	}

	/// <summary>
	/// Делает документ-приёмник активным и проверяет, что активным стал именно он.
	/// </summary>
	private void EnsureActive(IKompasDocument2D target) {
		IKompasDocument doc = target
			?? throw new InvalidOperationException(
				"Документ-приёмник не приводится к IKompasDocument.");
		if (!doc.Active) {
			doc.Active = true;
		}

		// Активным должен быть ровно приёмник; иначе — явная ошибка, а не вставка
		// фрагмента в чужой документ.
		object? active_raw = null;
		try {
			active_raw = _session.Application.ActiveDocument;
			if (active_raw is IKompasAPIObject active
				&& doc is IKompasAPIObject wanted
				&& active.Reference == wanted.Reference) {
				return;
			}
		} finally {
			ComHelper.Release(active_raw);
		}

		throw new InvalidOperationException(
			"Активным остался не тот документ, в который просили вставить фрагмент (его переключили "
			+ "между вызовами). Вставка не выполнена — повторите.");
	}

	/// <summary>
	/// Открывает файл фрагмента на чтение (<see cref="FileShare.Read"/>): другие могут
	/// его читать, но не записывать, пока идёт вставка.
	/// </summary>
	/// <exception cref="InvalidOperationException">
	/// Файл не открывается на чтение (<see cref="IOException"/> или
	/// <see cref="UnauthorizedAccessException"/>).
	/// </exception>
	private static FileStream OpenWhileReading(string full) {
		try {
			return new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
		} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
			throw new InvalidOperationException(
				$"Фрагмент «{full}» не открывается на чтение: {e.Message}. Вставка не выполнена.", e);
		}
	}

	/// <summary>
	/// Завершает вставку: для режимов со вставкой находит новую вставку по набору
	/// ссылок <paramref name="before"/>, при <paramref name="mirror"/> отражает её и
	/// возвращает описание документа. При сбое новая вставка удаляется.
	/// </summary>
	private static Drawing2dContent FinishPlacement(
		IKompasDocument2D doc2d,
		string full,
		bool mirror,
		HashSet<int>? before,
		ref double x,
		ref double y,
		ref double angle) {
		object? created = null;
		bool keep = false;
		try {
			if (before is not null) {
				(IInsertionFragment? only, int count) = FindNewInsertions(doc2d, before);
				created = only;
				if (count == 0) {
					throw new InvalidOperationException(
						"Вставка «" + Path.GetFileName(full) + "» не появилась в целевом документе. Похоже, "
						+ "активный документ переключили между вызовами — проверьте другие открытые "
						+ "документы (describe_drawing) и повторите.");
				}
				if (count > 1) {
					// With several new insertions, created is null, so the rollback only warns and
					// deletes nothing, because the wrong insertion could be removed.
					throw new InvalidOperationException(
						$"В документе появилось несколько вставок ({count}) — свою среди них не "
						+ "определить, поэтому она оставлена как есть. Проверьте документ (describe_drawing): лишнюю нужно убрать вручную.");
				}
			}

			if (mirror) {
				if (created is not IInsertionFragment fresh_insertion) {
					throw new InvalidOperationException("Отзеркалить нечего: новой вставки в документе не нашлось.");
				}
				if (!Mirror(doc2d, fresh_insertion, ref x, ref y, ref angle)) {
					throw new InvalidOperationException("Отзеркалить вставку не удалось — SymmetryObjects её не отразил.");
				}
			}

			Drawing2dContent content = Drawing2dService.Describe(doc2d, null);
			keep = true;
			return content;
		} catch (Exception e) {
			// In Explode mode there is nothing to roll back, so the caller is told the primitives
			// stay in the document.
			string? damage = before is null
				? "ВНИМАНИЕ: примитивы фрагмента «" + Path.GetFileName(full) + "» уже вчитаны в документ "
					+ "и остаются в нём — повторный вызов добавит вторую копию. Уберите их в "
					+ "КОМПАС или закройте документ без сохранения."
				: Rollback(created, full);

			// keep is set so the finally block does not roll back a second time after Rollback has
			// already run here.
			keep = true;
			throw damage is null ? e : new InvalidOperationException(e.Message + " " + damage, e);
		} finally {
			// This covers only exits that are not exceptions and do not set keep; every other path
			// sets keep before leaving.
			if (!keep && created is IInsertionFragment inserted) {
				Rollback(inserted, full);
			}

			ComHelper.Release(created);
		}
	}

	/// <summary>Удаляет новую вставку после сбоя; возвращает предупреждение, если
	/// вставка могла остаться в документе, иначе <c>null</c>.</summary>
	private static string? Rollback(object? created, string full) {
		if (created is null) {
			return "ВНИМАНИЕ: вставка «" + Path.GetFileName(full) + "» построена, но найти её в документе "
				+ "не удалось — она могла остаться, и повторный вызов даст дубликат. Проверьте "
				+ "документ (describe_drawing).";
		}

		if (created is not IInsertionFragment inserted) {
			// Any object that is not an insertion is left alone and no warning is given.
			return null;
		}

		bool removed = false;
		try {
			removed = inserted.Delete();
		} catch (COMException) {
			// Объект уже отцеплен или удалён вместе с документом.
		}

		if (!removed) {
			return "ВНИМАНИЕ: вставка «" + Path.GetFileName(full) + "» осталась в документе (удалить её "
				+ "не удалось) — повторный вызов добавит дубликат. Уберите её в КОМПАС или "
				+ "закройте документ без сохранения.";
		}

		return null;
	}

	/// <summary>
	/// Отражает вставку <paramref name="fragment"/> зеркально относительно вертикальной
	/// оси через её точку привязки — через <c>IKompasDocument2D1.SymmetryObjects</c> — и
	/// уточняет <paramref name="x"/>/<paramref name="y"/>/<paramref name="angle"/> по
	/// итоговому положению вставки (<c>IInsertionFragment.GetPlacement</c>). Возвращает
	/// признак отражения вставки.
	/// </summary>
	private static bool Mirror(IKompasDocument2D doc, IInsertionFragment fragment, ref double x, ref double y, ref double angle) {
		if (doc is not IKompasDocument2D1 doc_ext) {
			return false;
		}

		object? result = null;
		try {
			fragment.GetPlacement(out double px, out double py, out double pa, out _);
			// The axis is vertical, running from the anchor point to a point 10 mm above it; only
			// its direction matters, not the 10.
			result = doc_ext.SymmetryObjects(
				new object[] { fragment },
				px,
				py,
				px,
				py + 10,
				false,
				false,
				true);
			// The placement is read again because mirroring changes the anchor point and the
			// angle; the last flag reports whether the insertion is now mirrored.
			fragment.GetPlacement(out x, out y, out angle, out bool refreshed_mirror);
			return refreshed_mirror;
		} finally {
			ComHelper.Release(result);
		}
	}

	/// <summary>
	/// Считывает ссылки (<c>IDrawingObject.Reference</c>) всех вставок-фрагментов
	/// документа — чтобы после вставки найти среди них новую.
	/// </summary>
	private static HashSet<int> CollectInsertionReferences(IKompasDocument2D doc) {
		HashSet<int> references = new();
		WalkInsertions(
			doc,
			(item, _) => {
				if (item is IDrawingObject drawing_obj) {
					references.Add(drawing_obj.Reference);
				}

				// Returning false keeps the walk going through every insertion.
				return false;
			});
		return references;
	}

}
