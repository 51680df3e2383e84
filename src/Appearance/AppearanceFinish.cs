namespace Kompas.Mcp.Core.Appearance;

/// <summary>Пресет глянца поверхности; числа — у <see cref="AppearancePresets.Finishes"/>.</summary>
public enum AppearanceFinish { Matte, Satin, Glossy, Metal }
