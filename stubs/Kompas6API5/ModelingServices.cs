// Заглушка интероп-сборки Kompas6API5, часть переменных, параметров операций, отверстий, элементарных тел
// и резьб (src/Modeling): только члены, которые вызывает src. Написана по вызывающему коду, а не по сборке производителя.
namespace Kompas6API5;

public partial interface ksDocument3D
{
    /// <summary>Перестроить документ; false — не перестроен.</summary>
    bool RebuildDocument();
}

public partial interface ksPart
{
    /// <summary>Пересчитать переменные и связи модели; false — недопустимое выражение.</summary>
    bool RebuildModel();
}

public partial interface ksEntity
{
    /// <summary>Узел дерева построения этого объекта (ksFeature).</summary>
    object? GetFeature();
}

public partial interface ksFeature
{
    /// <summary>Переменные узла (ksVariableCollection); у параметров операции есть подпись parameterNote.</summary>
    object VariableCollection { get; }
}

/// <summary>Переменные узла дерева построения.</summary>
public partial interface ksVariableCollection
{
    int GetCount();

    /// <summary>Переменная (ksVariable) по номеру с 0.</summary>
    object? GetByIndex(int index);

    /// <summary>Переменная (ksVariable) по имени; null — такой нет.</summary>
    object? GetByName(string name, bool testFullName, bool testIgnoreCase);

    /// <summary>Завести переменную (ksVariable); null — имя недопустимо.</summary>
    object? AddNewVariable(string name, double value, string note);

    /// <summary>Удалить переменную; false — на неё ещё ссылаются.</summary>
    bool RemoveVariable(string name);
}

/// <summary>Переменная модели или параметр операции.</summary>
public partial interface ksVariable
{
    string name { get; }

    /// <summary>Вычисленное значение.</summary>
    double value { get; }

    /// <summary>Выражение: число, имя переменной или формула.</summary>
    string Expression { get; set; }

    /// <summary>Подпись параметра операции («Расстояние 1»); пусто у пользовательских переменных.</summary>
    string parameterNote { get; }

    /// <summary>Комментарий.</summary>
    string note { get; set; }

    /// <summary>Внешняя переменная.</summary>
    bool external { get; set; }

    /// <summary>Информационная (справочная) переменная.</summary>
    bool Information { get; set; }
}
