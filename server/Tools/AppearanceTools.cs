/*
 * Exposes appearance editing and reading as MCP tools over the shared AppearanceService.
 * set_appearance parses every parameter into one AppearanceRequest and runs the change through
 * KompasServices.EditAsync, so its answer gets the auto-validation annotation.
 * list_translucent_bodies only reads and returns JSON.
 */
using System.ComponentModel;
using Kompas.Mcp.Core.Appearance;
using Kompas.Mcp.Core.Interop;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Цвет, отделка и текстуры модели (src/Appearance).</summary>
[McpServerToolType]
public sealed class AppearanceTools(KompasServices services)
{
    /// <summary>
    /// This is a property rather than a stored field, so each access reads services.Appearance.
    /// </summary>
    private AppearanceService Appearance => services.Appearance;

    [McpServerTool(Name = "set_appearance"), Description("Задать вид детали целиком (target=part), телам (body), граням (face), операциям (feature — хендлы op_… в ids или индексы узлов дерева) или компонентам сборки (component): цвет, непрозрачность, отделку, текстуру с рельефом, вырез и их раскладку; reset=true — вернуть наследуемый вид. Ответ — прочитанное из модели до и после. Текстуры и вырезы — по имени из библиотеки КОМПАС или полным путём к своей картинке; none — снять.")]
    public Task<string> SetAppearance(
        [Description("Цель: part, body, face, feature, component.")] string target = "part",
        [Description("Индексы тел (describe_model(sections=bodies)), граней (list_faces), узлов дерева (describe_model(sections=tree)) или компонентов (describe_model(sections=components)).")] int[]? indices = null,
        [Description("Хендлы операций (op_…) — для target=feature вместо indices.")] string[]? ids = null,
        [Description("Цвет: «#RRGGBB», «#RGB» или имя (red, blue, gray, …).")] string? color = null,
        [Description("Непрозрачность (0; 1]: 1 — сплошное, 0.3 — заметно прозрачное.")] double? opacity = null,
        [Description("Отделка: matte, satin, glossy, metal.")] string? finish = null,
        [Description("Снять собственный вид — объект снова наследует вид владельца (не для part).")] bool reset = false,
        [Description("Текстура: имя из библиотеки (рельеф подхватывается парный), полный путь к картинке (.png, .jpg, .jpeg, .bmp) или none.")] string? texture = null,
        [Description("Размер плитки текстуры и выреза, мм.")] double? textureSize = null,
        [Description("Вырез по маске: имя из библиотеки, полный путь к маске (.png) или none.")] string? cutout = null,
        [Description("Сдвиг рисунка вдоль грани [dx, dy], мм.")] double[]? textureOffset = null,
        [Description("Поворот рисунка, градусы [0; 180].")] double? textureAngle = null,
        CancellationToken ct = default)
    {
        // The texture library is located only when a texture or cutout is given; plain colour,
        // opacity or finish changes pass null and never touch the install locator.
        var request = AppearanceRequest.Parse(target, indices, ids, color, opacity, finish, reset, texture, textureSize,
            texture is null && cutout is null ? null : TextureLibrary(), cutout, textureOffset, textureAngle);
        // EditAsync gets null as the expectation. The text rendered from the applied result
        // becomes the message that auto-validation annotates.
        return services.EditAsync(null, async () => AppearanceText.Render(await Appearance.ApplyAsync(request, ct)), ct);
    }

    /// <summary>
    /// The result is serialized to JSON as returned, with no edit wrapper, which matches ReadOnly =
    /// true.
    /// </summary>
    [McpServerTool(Name = "list_translucent_bodies", ReadOnly = true), Description("Полупрозрачное в активной модели (непрозрачность меньше 1): деталь или сборка, тела, операции, компоненты — без перебора граней. Снимок model_snapshot прозрачность не рисует.")]
    public async Task<string> ListTranslucentBodies(CancellationToken ct = default) =>
        ToolText.Json(await Appearance.TranslucentAsync(ct));

    /// <summary>
    /// Библиотека текстур установки КОМПАС (Sys\Appearance): на Windows — у зарегистрированной установки; где COM нет,
    /// приложение берётся из сборки рядом с сервером — там и его установка.
    /// </summary>
    private static string? TextureLibrary()
    {
        // When no install directory is found this returns null, and AppearanceRequest.Parse then
        // receives no library root even though a texture or cutout was named.
        var install = KompasInstallLocator.InstallDirectoryOrBesideServer();
        return install is null ? null : AppearanceTextures.LibraryRoot(install);
    }
}
