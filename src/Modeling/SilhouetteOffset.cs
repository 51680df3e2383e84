/*
 * Immutable record pairing an offset with component count, area and fraction.
 */
namespace Kompas.Mcp.Core.Modeling;

public sealed record SilhouetteOffset(double Offset, int Components, double Area, double Fraction);
