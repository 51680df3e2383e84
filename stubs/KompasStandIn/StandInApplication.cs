// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР и не ядро геометрии.
// Играет приложение КОМПАС там, где его нет (нет Windows и COM): держит открытые документы,
// сохраняет их на диск простым JSON и открывает сохранённое. Сервер находит этот класс по ProgID.
using System.Runtime.InteropServices;
using Kompas6API5;
using KompasAPI7;

namespace KompasStandIn;

/// <summary>Подставное приложение: один объект отвечает за API7 (<see cref="IApplication"/>) и API5 (<see cref="KompasObject"/>).</summary>
[ProgId("KOMPAS.Application.7")]
public sealed partial class StandInApplication : IApplication, KompasObject
{
    /// <summary>Версия, которой отвечает подставной экземпляр.</summary>
    public const int Major = 25, Minor = 0, Release = 0, Build = 1;

    private readonly StandInDocuments _documents;

    public StandInApplication() => _documents = new StandInDocuments(this);

    internal List<StandInDocument> Open { get; } = [];
    internal StandInDocument? Active { get; set; }

    public IDocuments Documents => _documents;
    public IKompasDocument? ActiveDocument => Active;

    public object? ActiveDocument3D() => Active as StandInDocument3D;

    public void ksGetSystemVersion(out int major, out int minor, out int release, out int build)
        => (major, minor, release, build) = (Major, Minor, Release, Build);

    public void Quit()
    {
        Open.Clear();
        Active = null;
    }

    internal void Remove(StandInDocument document)
    {
        Open.Remove(document);
        if (Active == document) Active = Open.LastOrDefault();
    }
}
