/*
 * Exposes assembly operations as MCP tools over the shared AssemblyService. Tools that change the
 * assembly (adding a component or mate, fixing, deleting) run through KompasServices.EditAsync
 * with a null expectation, so their JSON answer is annotated by auto-validation. Point transforms
 * and interference checks are marked ReadOnly and return JSON directly. Components, faces and
 * mates are addressed by the zero-based indices that describe_model and list_faces report.
 */
using System.ComponentModel;
using Kompas.Mcp.Core.Assemblies;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Сборки КОМПАС (src/Assemblies): вставка компонента, сопряжения, фиксация, перевод точек, столкновения, удаление.</summary>
[McpServerToolType]
public sealed class AssembliesTools(KompasServices services)
{
    /// <summary>
    /// This is a property, not a cached field, so each tool call reads services.Assemblies at that
    /// moment.
    /// </summary>
    private AssemblyService Assemblies => services.Assemblies;

    /// <summary>
    /// Declaring this as const lets it be concatenated into attribute descriptions, which must be
    /// compile-time constants.
    /// </summary>
    private const string ComponentHelp = "Индекс компонента сборки (с 0) — из describe_model(sections=components).";

    /// <summary>
    /// Offsets are in millimetres and rotations in degrees about the assembly axes, all defaulting
    /// to zero. A null embodiment is passed on unchanged, and the description calls that the base
    /// one.
    /// </summary>
    [McpServerTool(Name = "assembly_add_component"), Description("Вставить в активную сборку компонент из сохранённой детали (.m3d) или сборки (.a3d): положение начала его СК, поворот вокруг осей X, Y, Z сборки (градусы), исполнение. Вставленный компонент — последний в describe_model(sections=components).")]
    public Task<string> AddComponent(
        [Description("Путь к файлу компонента (.m3d или .a3d).")] string path,
        [Description("X начала СК компонента в сборке, мм.")] double x = 0,
        [Description("Y начала СК компонента в сборке, мм.")] double y = 0,
        [Description("Z начала СК компонента в сборке, мм.")] double z = 0,
        [Description("Поворот вокруг оси X сборки, градусы.")] double rx = 0,
        [Description("Поворот вокруг оси Y сборки, градусы.")] double ry = 0,
        [Description("Поворот вокруг оси Z сборки, градусы.")] double rz = 0,
        [Description("Исполнение: полное обозначение или индекс (describe_model(sections=embodiments) на файле-источнике); без него — базовое.")] string? embodiment = null,
        CancellationToken ct = default) =>
        services.EditAsync(null, async () =>
            ToolText.Json(await Assemblies.AddComponentAsync(path, x, y, z, rx, ry, rz, embodiment, ct)), ct);

    /// <summary>
    /// Both sides are built as MateSide values with every field filled in, and AddMateAsync chooses
    /// between point, faceIndex and datum. Mates.Parse, MateDatums.Parse and ParseAlignment run
    /// inside the edit lambda, after the before-capture. A bad mate type or datum name therefore
    /// throws there, and the call wrapper turns it into an error result. A datum string is parsed
    /// only when it is non-null.
    /// </summary>
    [McpServerTool(Name = "assembly_add_mate"), Description("Сопряжение двух компонентов активной сборки. Каждая сторона — грань по точке в координатах сборки (x, y, z; componentIndex — чей должна быть грань), грань компонента по индексу (componentIndex + faceIndex, из list_faces(component=…)) или объект datum (плоскость, ось, начало координат) сборки или компонента (componentIndex). Ответ — тип, индекс сопряжения и описание сторон.")]
    public Task<string> AddMate(
        [Description("Тип: " + Mates.SupportedTypes + ".")] string mateType,
        [Description("Сторона 1: X точки на грани в координатах сборки, мм (pointOnFace из list_faces).")] double x1 = 0,
        [Description("Сторона 1: Y точки на грани, мм.")] double y1 = 0,
        [Description("Сторона 1: Z точки на грани, мм.")] double z1 = 0,
        [Description("Сторона 1: компонент, которому принадлежит грань или объект datum1; у datum1 без него — объект самой сборки.")] int? componentIndex1 = null,
        [Description("Сторона 1: индекс грани ВНУТРИ компонента componentIndex1 (вместо точки).")] int? faceIndex1 = null,
        [Description("Сторона 1: объект вместо грани — " + MateDatums.Names + ".")] string? datum1 = null,
        [Description("Сторона 2: X точки на грани в координатах сборки, мм.")] double x2 = 0,
        [Description("Сторона 2: Y точки на грани, мм.")] double y2 = 0,
        [Description("Сторона 2: Z точки на грани, мм.")] double z2 = 0,
        [Description("Сторона 2: компонент грани или объекта datum2; у datum2 без него — объект самой сборки.")] int? componentIndex2 = null,
        [Description("Сторона 2: индекс грани ВНУТРИ компонента componentIndex2 (вместо точки).")] int? faceIndex2 = null,
        [Description("Сторона 2: объект вместо грани — " + MateDatums.Names + ".")] string? datum2 = null,
        [Description("Значение: для distance — мм (> 0), для angle — градусы (строго между 0 и 180); другим типам не нужно.")] double value = 0,
        [Description("Ориентация: closest (по умолчанию, решает КОМПАС), same (сонаправленно), opposite (навстречу).")] string? orientation = null,
        CancellationToken ct = default) =>
        services.EditAsync(null, async () => ToolText.Json(await Assemblies.AddMateAsync(Mates.Parse(mateType),
            new MateSide { X = x1, Y = y1, Z = z1, ComponentIndex = componentIndex1, FaceIndex = faceIndex1, Datum = datum1 is null ? null : MateDatums.Parse(datum1) },
            new MateSide { X = x2, Y = y2, Z = z2, ComponentIndex = componentIndex2, FaceIndex = faceIndex2, Datum = datum2 is null ? null : MateDatums.Parse(datum2) },
            value, Mates.ParseAlignment(orientation), ct)), ct);

    /// <summary>
    /// When faceIndex is given, x, y, z and toWorld are ignored and the face point is returned in
    /// assembly coordinates. Otherwise the point is converted in the direction toWorld selects.
    /// </summary>
    [McpServerTool(Name = "assembly_transform_point", ReadOnly = true), Description("Перевод точки между СК компонента и СК сборки (toWorld=true — из компонента в сборку, false — обратно); с faceIndex — точка на грани компонента в координатах сборки.")]
    public async Task<string> TransformPoint(
        [Description(ComponentHelp)] int componentIndex,
        [Description("X точки, мм.")] double x = 0,
        [Description("Y точки, мм.")] double y = 0,
        [Description("Z точки, мм.")] double z = 0,
        [Description("true — из СК компонента в СК сборки, false — из СК сборки в СК компонента.")] bool toWorld = true,
        [Description("Индекс грани компонента (list_faces(component=…)): вместо точки — точка на этой грани в координатах сборки.")] int? faceIndex = null,
        CancellationToken ct = default) =>
        ToolText.Json(faceIndex is int face
            ? await Assemblies.FacePointInWorldAsync(componentIndex, face, ct)
            : await Assemblies.TransformPointAsync(componentIndex, x, y, z, toWorld, ct));

    /// <summary>
    /// A null gap is passed through as is, which per the description limits the check to
    /// intersection and touching.
    /// </summary>
    [McpServerTool(Name = "assembly_check_interference", ReadOnly = true), Description("Столкновение двух компонентов активной сборки: взаимопроникновение (общий объём), касание или зазор; gap — искать и зазор не больше этого, мм (где КОМПАС это умеет).")]
    public async Task<string> CheckInterference(
        [Description("Первый компонент. " + ComponentHelp)] int componentIndex1,
        [Description("Второй компонент.")] int componentIndex2,
        [Description("Наибольший зазор для поиска, мм; без него — только пересечение и касание.")] double? gap = null,
        CancellationToken ct = default) =>
        ToolText.Json(await Assemblies.CheckInterferenceAsync(componentIndex1, componentIndex2, gap, ct));

    /// <summary>
    /// The @ escapes the C# keyword fixed. The default of true fixes the component when the caller
    /// omits the flag.
    /// </summary>
    [McpServerTool(Name = "assembly_fix_component"), Description("Зафиксировать компонент активной сборки в его положении (fixed=true) или снять фиксацию (false).")]
    public Task<string> FixComponent(
        [Description(ComponentHelp)] int componentIndex,
        [Description("true — зафиксировать, false — освободить.")] bool @fixed = true,
        CancellationToken ct = default) =>
        services.EditAsync(null, async () =>
            ToolText.Json(await Assemblies.SetComponentFixedAsync(componentIndex, @fixed, ct)), ct);

    /// <summary>
    /// The target is parsed inside the edit lambda. Only a value parsing to Component deletes a
    /// component; every other accepted value deletes a mate by the same index.
    /// </summary>
    [McpServerTool(Name = "assembly_delete", Destructive = true), Description("Удалить из активной сборки компонент (target=component, со всем его деревом и его сопряжениями) или сопряжение (target=mate) по индексу — спрашивает подтверждение.")]
    public Task<string> Delete(
        [Description("Что удалять: component (компонент) или mate (сопряжение).")] string target,
        [Description("Индекс компонента (describe_model(sections=components)) или сопряжения (describe_model(sections=mates)).")] int index,
        CancellationToken ct = default) =>
        services.EditAsync(null, async () => ToolText.Json(AssemblyDeleteTargets.Parse(target) == AssemblyDeleteTarget.Component
            ? await Assemblies.DeleteComponentAsync(index, ct)
            : await Assemblies.DeleteMateAsync(index, ct)), ct);
}
