// Заглушка интероп-сборки Kompas6API5: только интерфейсы и члены, которые вызывает src
// (и KompasSession — версия продукта). Написана по вызывающему коду, а не по сборке производителя.
namespace Kompas6API5;

/// <summary>Объект приложения API5.</summary>
public partial interface KompasObject
{
    /// <summary>Активный 3D-документ (ksDocument3D) или null.</summary>
    object? ActiveDocument3D();

    /// <summary>Версия продукта: старшая, младшая, выпуск, сборка.</summary>
    void ksGetSystemVersion(out int major, out int minor, out int release, out int build);

    /// <summary>Завершить работу приложения.</summary>
    void Quit();
}

/// <summary>3D-документ API5.</summary>
public partial interface ksDocument3D
{
    /// <summary>Компонент по номеру; −1 — вершинный компонент.</summary>
    object? GetPart(int type);
}

/// <summary>Компонент (деталь) API5.</summary>
public partial interface ksPart
{
    bool SetMaterial(string name, double density);
    bool Update();
    string material { get; }
    double density { get; }
}
