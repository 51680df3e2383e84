// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть проверки построения:
// тела, массу, габарит, грани и рёбра детали отдаёт часть операций (Features/StandInPart.Features.cs).
using System.Runtime.InteropServices;

namespace KompasStandIn;

internal sealed partial class StandInPart
{
    private static COMException NoBuildState(string member) => new($"Подставной КОМПАС: ksPart.{member} не поддерживается.");
}
