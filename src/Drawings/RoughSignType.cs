namespace Kompas.Mcp.Core.Drawings;

/// <summary>Знак шероховатости по ГОСТ 2.309: поверхность не обрабатывается, обрабатывается удалением слоя (срезом) или без удаления слоя (литьё, штамповка).</summary>
public enum RoughSignType { NoProcessing, DeleteMaterial, WithoutDeleteMaterial }
