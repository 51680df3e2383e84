// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть обмена форматами: конвертеры
// обменных 3D-форматов, которые подставное приложение пишет и читает само (STEP и его редакции, STL, VRML —
// экспорт; STEP и STL — импорт) и библиотека импорта чертежей из его «установки» рядом с сервером
// (Libs/ImpExp/dwgdxfImp.rtw — читает DXF, см. StandInDxf.cs). Прочих конвертеров у него нет — COMException.
using System.Runtime.InteropServices;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn;

public sealed partial class StandInApplication
{
    /// <summary>Конвертер по коду формата (экспорт — положительный, импорт — отрицательный) или по пути библиотеки.</summary>
    public KompasAPI7.Converter get_Converter(object format) => format switch
    {
        int code when StandInConverter.Codes.Contains(code) => new StandInConverter(code),
        string library when Path.GetFileName(library) == StandInDxfConverter.Library && File.Exists(library) => new StandInDxfConverter(this),
        _ => throw new COMException($"Подставной КОМПАС: конвертера «{format}» нет."),
    };
}

/// <summary>Конвертер обменного 3D-формата: ключ параметров — сам код формата.</summary>
internal sealed class StandInConverter(int code) : KompasAPI7.Converter
{
    /// <summary>Экспорт: 3 — STEP, 203/214/242 — его редакции, 5 — VRML, 6 — STL; импорт: −3 — STEP, −6 — STL.</summary>
    internal static readonly int[] Codes = [3, 5, 6, 203, 214, 242, -3, -6];

    public int GetFilter(int documentType, bool save, out int parametersType)
    {
        parametersType = code;
        return 1;
    }

    public object? ConverterParameters(int parametersType) => new StandInConvertParameters(parametersType);

    public int Convert(string source, string destination, int command, bool showDialog) =>
        throw new COMException("Подставной КОМПАС: конвертация файла в файл у конвертера 3D-форматов не поддерживается.");
}

/// <summary>Параметры конвертации: формат, файлы компонентов, двоичность (только у STL).</summary>
internal sealed class StandInConvertParameters(int code) : AdditionConvertParameters
{
    private bool _binary;

    public ksKOMPASConverterEnum Format { get; set; } = (ksKOMPASConverterEnum)code;

    public bool NeedCreateComponentsFiles { get; set; }

    /// <summary>Признак формата STL; у прочих форматов его нет.</summary>
    public bool FormatBinary
    {
        get => Math.Abs(code) == 6 ? _binary : throw NoBinary();
        set => _binary = Math.Abs(code) == 6 ? value : throw NoBinary();
    }

    private static COMException NoBinary() => new("Подставной КОМПАС: у конвертера этого формата нет свойства FormatBinary.");
}
