// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Библиотека импорта чертежей по пути
// Libs/ImpExp/dwgdxfImp.rtw: конвертер читает из раздела ENTITIES текстового DXF отрезки (LINE), окружности
// (CIRCLE) и дуги (ARC) в активный графический документ, в координатах файла; прочие объекты файла пропускает.
// DWG (двоичный формат) подставное приложение не читает — COMException.
using System.Globalization;
using System.Runtime.InteropServices;

namespace KompasStandIn;

/// <summary>Конвертер библиотеки импорта чертежей: 3 — DXF, 7 — DWG.</summary>
internal sealed class StandInDxfConverter(StandInApplication app) : KompasAPI7.Converter
{
    /// <summary>Имя файла библиотеки в установке.</summary>
    internal const string Library = "dwgdxfImp.rtw";

    public int GetFilter(int documentType, bool save, out int parametersType) =>
        throw new COMException("Подставной КОМПАС: фильтров у библиотеки импорта чертежей нет.");

    public object? ConverterParameters(int parametersType) =>
        throw new COMException("Подставной КОМПАС: параметров у библиотеки импорта чертежей нет — она читает в активный документ.");

    /// <summary>1 — файл прочитан (хоть бы и без объектов), 0 — активный документ не графический.</summary>
    public int Convert(string source, string destination, int command, bool showDialog)
    {
        if (command != 3)
            throw new COMException($"Подставной КОМПАС: импорт чертежа командой {command} не поддерживается — только DXF (3).");
        if (app.Active is not StandInDocument2D document) return 0;
        var lines = File.ReadAllLines(source);
        // Пары «код группы — значение»; объекты — от «0 SECTION / 2 ENTITIES» до «0 ENDSEC».
        var pairs = Enumerable.Range(0, lines.Length / 2).Select(i => (Code: lines[2 * i].Trim(), Value: lines[2 * i + 1].Trim())).ToList();
        var start = pairs.FindIndex(p => p is ("2", "ENTITIES"));
        if (start < 0) return 1;
        var entities = new List<(string Kind, Dictionary<string, string> Fields)>();
        foreach (var (code, value) in pairs.Skip(start + 1).TakeWhile(p => p is not ("0", "ENDSEC")))
        {
            if (code == "0") entities.Add((value, []));
            else if (entities.Count > 0) entities[^1].Fields.TryAdd(code, value);
        }
        // Недостающее или нечитаемое число — NaN: такой объект документ не принимает, и он пропускается.
        foreach (var (kind, fields) in entities)
        {
            double V(string code) => double.TryParse(fields.GetValueOrDefault(code), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
            _ = kind switch
            {
                "LINE" => document.ksLineSeg(V("10"), V("20"), V("11"), V("21"), 1),
                "CIRCLE" => document.ksCircle(V("10"), V("20"), V("40"), 1),
                // Дуга DXF идёт против часовой стрелки от угла 50 до угла 51 (градусы).
                "ARC" => document.ksArcByAngle(V("10"), V("20"), V("40"), V("50"), V("51"), 1, 1),
                _ => 0,
            };
        }
        return 1;
    }
}
