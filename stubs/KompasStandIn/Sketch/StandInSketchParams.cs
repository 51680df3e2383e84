// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Структуры параметров API5
// (GetParamStruct) и динамические массивы (GetDynamicArray): хранят записанное и отдают его рисунку.
// Объект рисунка по ссылке (TransferReference) ищется в рисунках эскизов и в открытых графических документах.
using System.Runtime.InteropServices;
using Kompas6API5;
using Kompas6Constants;

namespace KompasStandIn;

public sealed partial class StandInApplication
{
    /// <summary>Новая структура параметров заданного типа (StructType2DEnum).</summary>
    public object? GetParamStruct(short structType) => (StructType2DEnum)structType switch
    {
        StructType2DEnum.ko_DocumentParam => new StandInDocumentParam(),
        StructType2DEnum.ko_PlacementParam => new StandInPlacementParam(),
        StructType2DEnum.ko_TextParam => new StandInTextParam(),
        StructType2DEnum.ko_TextItemParam => new StandInTextItemParam(),
        StructType2DEnum.ko_TextLineParam => new StandInTextLineParam(),
        StructType2DEnum.ko_EllipseParam => new StandInEllipseParam(),
        StructType2DEnum.ko_RegularPolygonParam => new StandInRegularPolygonParam(),
        _ => throw new COMException($"Подставной КОМПАС: структуры параметров типа {structType} нет."),
    };

    /// <summary>Динамический массив: 3 — строки надписи, 4 — куски строки.</summary>
    public object? GetDynamicArray(int type) => type is 3 or 4
        ? new StandInDynamicArray(type)
        : throw new COMException($"Подставной КОМПАС: динамического массива типа {type} нет.");

    /// <summary>Объект рисунка по ссылкам документа и объекта: в рисунке эскиза или в открытом графическом документе.</summary>
    public object? TransferReference(int reference, int docReference) =>
        StandInSketchDocument.Find(docReference)?.Items.FirstOrDefault(i => i.Reference == reference) as object
        ?? Open.OfType<StandInDocument2D>().FirstOrDefault(d => d.Reference == docReference)?
            .AllObjects.FirstOrDefault(o => o.Reference == reference);
}

/// <summary>Параметры нового 2D-документа.</summary>
internal sealed class StandInDocumentParam : ksDocumentParam
{
    /// <summary>
    /// Init only returns true and leaves type and regime as they were, whereas in KOMPAS, Init sets
    /// the structure's fields back to their initial values.
    /// </summary>
    public bool Init() => true;
    public short type { get; set; }
    public short regime { get; set; }
}

/// <summary>Положение вставки фрагмента.</summary>
internal sealed class StandInPlacementParam : ksPlacementParam
{
    public bool Init()
    {
        (xBase, yBase, angle, scale_) = (0, 0, 0, 1);
        return true;
    }

    public double xBase { get; set; }
    public double yBase { get; set; }
    public double angle { get; set; }
    public double scale_ { get; set; } = 1;
}

/// <summary>Параметры надписи: абзац и строки.</summary>
internal sealed class StandInTextParam : ksTextParam
{
    internal StandInParagraphParam? Paragraph { get; private set; }
    internal List<StandInTextLineParam> Lines { get; private set; } = [];

    public bool Init()
    {
        Paragraph = new StandInParagraphParam();
        Lines = [];
        return true;
    }

    public object? GetParagraphParam() => Paragraph ??= new StandInParagraphParam();

    public bool SetParagraphParam(object paragraph)
    {
        if (paragraph is not StandInParagraphParam own) return false;
        Paragraph = own;
        return true;
    }

    public bool SetTextLineArr(object lines)
    {
        if (lines is not StandInDynamicArray { Type: 3 } array) return false;
        Lines = [.. array.Items.OfType<StandInTextLineParam>()];
        return true;
    }
}

/// <summary>Абзац надписи.</summary>
internal sealed class StandInParagraphParam : ksParagraphParam
{
    public bool Init() => true;
    public double x { get; set; }
    public double y { get; set; }
    public double ang { get; set; }
    public double height { get; set; }
    public double width { get; set; }
}

/// <summary>Кусок строки надписи.</summary>
internal sealed class StandInTextItemParam : ksTextItemParam
{
    internal StandInTextItemFont? Font { get; private set; }

    public bool Init()
    {
        Font = new StandInTextItemFont();
        return true;
    }

    public short type { get; set; }
    public string s { get; set; } = "";

    public object? GetItemFont() => Font ??= new StandInTextItemFont();

    public bool SetItemFont(object font)
    {
        if (font is not StandInTextItemFont own) return false;
        Font = own;
        return true;
    }
}

/// <summary>Шрифт куска строки: по умолчанию GOST type A, высота 5, ширина 1.</summary>
internal sealed class StandInTextItemFont : ksTextItemFont
{
    public bool Init()
    {
        (fontName, height, ksu, bitVector) = ("GOST type A", 5, 1, 0);
        return true;
    }

    public string fontName { get; set; } = "GOST type A";
    public double height { get; set; } = 5;
    public double ksu { get; set; } = 1;
    public int bitVector { get; set; }
}

/// <summary>Строка надписи.</summary>
internal sealed class StandInTextLineParam : ksTextLineParam
{
    internal List<StandInTextItemParam> Items { get; private set; } = [];

    /// <summary>
    /// Init only returns true and leaves Items and style as they were, so a reused line keeps its
    /// old pieces; in KOMPAS, Init sets the structure's fields back to their initial values.
    /// </summary>
    public bool Init() => true;

    public int style { get; set; }

    public bool SetTextItemArr(object items)
    {
        if (items is not StandInDynamicArray { Type: 4 } array) return false;
        Items = [.. array.Items.OfType<StandInTextItemParam>()];
        return true;
    }
}

/// <summary>Динамический массив структур.</summary>
internal sealed class StandInDynamicArray(int type) : ksDynamicArray
{
    internal int Type { get; } = type;
    internal List<object> Items { get; } = [];

    public int ksAddArrayItem(int index, object item)
    {
        if (index < 0 || index >= Items.Count) Items.Add(item);
        else Items.Insert(index, item);
        return 1;
    }

    public int ksDeleteArray()
    {
        Items.Clear();
        return 1;
    }
}

/// <summary>Параметры эллипса.</summary>
internal sealed class StandInEllipseParam : ksEllipseParam
{
    /// <summary>
    /// Init only returns true and keeps the centre, axes, angle and style already set, unlike the
    /// Init of the KOMPAS structure, which resets its fields.
    /// </summary>
    public bool Init() => true;
    public double xc { get; set; }
    public double yc { get; set; }
    public double A { get; set; }
    public double B { get; set; }
    public double angle { get; set; }
    public int style { get; set; } = 1;
}

/// <summary>Параметры правильного многоугольника.</summary>
internal sealed class StandInRegularPolygonParam : ksRegularPolygonParam
{
    public bool Init() => true;
    public int count { get; set; }
    public double xc { get; set; }
    public double yc { get; set; }
    public double radius { get; set; }
    public double ang { get; set; }
    public bool describe { get; set; }
    public int style { get; set; } = 1;
}
