namespace Kompas.Mcp.Core.Appearance;

/// <summary>Чему задан цвет/текстура: вся деталь, тело, выбранные грани, операция или компонент сборки.</summary>
public enum AppearanceTarget { Part, Body, Face, Feature, Component }
