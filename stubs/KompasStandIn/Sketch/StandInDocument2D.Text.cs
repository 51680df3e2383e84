// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Новый графический документ API5
// (Document2D → ksCreateDocument; невидимый режим — документ не встаёт в список открытых) и надписи в нём:
// надпись (ksTextEx), длина её строки, перевод в кривые — прямоугольник строки, — и габарит объекта. Так
// построение детали меряет надпись до размещения (measure_text). Ширины символов — как у надписи эскиза.
using Kompas6API5;
using Kompas6Constants;

namespace KompasStandIn;

public sealed partial class StandInApplication
{
    /// <summary>Новый, ещё не созданный графический документ (фрагмент или чертёж — по ksCreateDocument).</summary>
    public object? Document2D() => new StandInDocument2D(this, DocumentTypeEnum.ksDocumentFragment);
}

internal partial class StandInDocument2D
{
    private readonly Dictionary<int, (string Text, double Height, double WidthFactor, bool Bold)> _texts = [];

    /// <summary>Документ создан (ksCreateDocument) и ещё не закрыт.</summary>
    internal bool Created { get; private set; }

    /// <summary>Создать документ-фрагмент: видимый встаёт в открытые и делается активным, невидимый (regime 1) — нет.</summary>
    public bool ksCreateDocument(ksDocumentParam param)
    {
        if (Created || param is not StandInDocumentParam p || p.type != (short)DocType.lt_DocFragment
            || DocumentType != DocumentTypeEnum.ksDocumentFragment)
            return false;
        Created = true;
        if (p.regime != 1)
        {
            App.Open.Add(this);
            App.Active = this;
        }
        return true;
    }

    /// <summary>Закрыть созданный документ без сохранения.</summary>
    public bool ksCloseDocument()
    {
        if (!Created && !App.Open.Contains(this)) return false;
        Created = false;
        App.Remove(this);
        return true;
    }

    /// <summary>Надпись в системном виде: точка вставки и угол абзаца, строка — куски всех строк подряд.</summary>
    public int ksTextEx(ksTextParam param, int align)
    {
        if (param is not StandInTextParam text || text.Paragraph is not { } paragraph) return 0;
        var items = text.Lines.SelectMany(l => l.Items).ToList();
        var s = string.Concat(items.Select(i => i.s));
        if (s.Length == 0 || items[0].Font is not { } font || !(font.height > 0) || !(font.ksu > 0)
            || !double.IsFinite(paragraph.x) || !double.IsFinite(paragraph.y)) return 0;
        var item = SystemView.Of("text").Put(new StandInDrawingText(SystemView) { X = paragraph.x, Y = paragraph.y, Angle = paragraph.ang, Str = s });
        _texts[item.Reference] = (s, font.height, font.ksu, (font.bitVector & 256) != 0);
        return item.Reference;
    }

    public double ksGetTextLengthFromReference(int reference) =>
        _texts.TryGetValue(reference, out var t) ? SketchText.TextAdvance(t.Text, t.Height, t.WidthFactor, t.Bold) : 0;

    /// <summary>Надпись в кривые: вместо надписи — контур прямоугольника её строки; ссылка на него.</summary>
    public int ksConvertTextToCurve(int reference)
    {
        if (!_texts.TryGetValue(reference, out var t) || AllObjects.FirstOrDefault(o => o.Reference == reference) is not StandInDrawingText text)
            return 0;
        var corners = SketchText.TextCorners(text.X, text.Y, text.Angle, t.Text, t.Height,
            SketchText.TextAdvance(t.Text, t.Height, t.WidthFactor, t.Bold)).ToList();
        text.Delete();
        _texts.Remove(reference);
        var view = text.View;
        var curves = view.Of("contour").Put(new StandInPlainObject(view));
        curves.P = [.. corners.SelectMany(p => new[] { p.X, p.Y })];
        return curves.Reference;
    }

    /// <summary>Габарит объекта в осях его вида; false — объекта нет или у него нет точек.</summary>
    public bool ksGetObjGabarit(int reference, out double x1, out double y1, out double x2, out double y2)
    {
        (x1, y1, x2, y2) = (0, 0, 0, 0);
        if ((AllObjects.FirstOrDefault(o => o.Reference == reference)?.Box() ?? GroupBox(reference)) is not { } box) return false;
        (x1, y1, x2, y2) = box;
        return true;
    }
}
