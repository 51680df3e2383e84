// Заглушка интероп-сборки KompasAPI7: только интерфейсы и члены, которые вызывает src.
// Написана по вызывающему коду, а не по сборке производителя.
using Kompas6Constants;

namespace KompasAPI7;

/// <summary>Приложение API7.</summary>
public partial interface IApplication
{
    IDocuments Documents { get; }
    IKompasDocument? ActiveDocument { get; }
}

/// <summary>Открытые документы.</summary>
public partial interface IDocuments
{
    IKompasDocument? Add(DocumentTypeEnum type, bool visible);
    IKompasDocument? Open(string path, bool visible, bool readOnly);
    int Count { get; }
    IKompasDocument? this[object index] { get; }
}

/// <summary>Документ.</summary>
public partial interface IKompasDocument
{
    string Name { get; }
    string PathName { get; }
    DocumentTypeEnum DocumentType { get; }
    bool Changed { get; }
    bool ReadOnly { get; }
    bool Active { get; set; }
    bool Close(DocumentCloseOptions options);
    bool Save();
    bool SaveAs(string path);
}

/// <summary>3D-документ (деталь или сборка).</summary>
public partial interface IKompasDocument3D : IKompasDocument
{
    IPart7? TopPart { get; }
}

/// <summary>Компонент (деталь или сборка) API7.</summary>
public partial interface IPart7
{
    string Name { get; set; }
    string Marking { get; set; }
    bool Update();
    string Material { get; }
    double Density { get; }
    object? FindObjectsByPoint(double x, double y, double z, bool all);
}

/// <summary>
/// Именованное свойство с аргументом, как его видит C# у интеропа: <c>X[k]</c> рядом с <c>get_X(k)</c>/<c>set_X(k, v)</c>.
/// </summary>
public sealed class IndexedProperty<TKey, TValue>(Func<TKey, TValue> getter, Action<TKey, TValue>? setter = null)
{
    public TValue this[TKey key]
    {
        get => getter(key);
        set => (setter ?? throw new NotSupportedException("Свойство только для чтения."))(key, value);
    }
}
