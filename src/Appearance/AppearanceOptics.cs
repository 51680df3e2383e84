namespace Kompas.Mcp.Core.Appearance;

/// <summary>
/// Оптические свойства материала, 0…1 — Ambient, Diffuse, Specularity, Shininess, Emission.
/// </summary>
public readonly record struct AppearanceOptics(
    double Ambient, double Diffuse, double Specularity, double Shininess, double Emission)
{
    /// <summary>
    /// Оптика для вида поверхности: меняет Diffuse, Specularity и Shininess, Ambient и Emission берёт из текущих.
    /// </summary>
    public static AppearanceOptics For(AppearanceFinish finish, AppearanceOptics current) => finish switch
    {
        AppearanceFinish.Matte => current with { Diffuse = 0.8, Specularity = 0.05, Shininess = 0.1 },
        AppearanceFinish.Satin => current with { Diffuse = 0.7, Specularity = 0.4, Shininess = 0.5 },
        AppearanceFinish.Glossy => current with { Diffuse = 0.6, Specularity = 0.8, Shininess = 0.8 },
        AppearanceFinish.Metal => current with { Diffuse = 0.4, Specularity = 1.0, Shininess = 0.95 },
        _ => throw new ArgumentOutOfRangeException(nameof(finish), finish, null),
    };
}
