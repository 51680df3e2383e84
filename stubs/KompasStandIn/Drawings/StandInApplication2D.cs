// Подставной КОМПАС-3D: активный графический документ для API5.
namespace KompasStandIn;

public sealed partial class StandInApplication
{
    public object? ActiveDocument2D() => Active as StandInDocument2D;
}
