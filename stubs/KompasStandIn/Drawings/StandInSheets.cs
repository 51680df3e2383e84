// Подставной КОМПАС-3D: листы оформления чертежа (формат, ориентация), основная надпись (графы по номерам),
// технические требования и неуказанная шероховатость. Хранит записанное и отдаёт его же.
using System.Globalization;
using System.Text.Json.Nodes;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn;

/// <summary>Текст: строка текста, графа основной надписи, текст обозначения.</summary>
internal sealed class StandInText(Action? changed = null) : IText, TextLine
{
    private string? _str = "";

    public string? Str
    {
        get => _str;
        set
        {
            _str = value ?? "";
            changed?.Invoke();
        }
    }
}

/// <summary>Листы оформления чертежа, с 1.</summary>
internal sealed class StandInLayoutSheets(StandInDrawing drawing) : ILayoutSheets
{
    internal List<StandInLayoutSheet> Items { get; } = [];

    public int Count => Items.Count;

    public ILayoutSheet? get_ItemByNumber(int number) => number >= 1 && number <= Items.Count ? Items[number - 1] : null;

    public ILayoutSheet? Add()
    {
        var sheet = new StandInLayoutSheet(drawing);
        Items.Add(sheet);
        drawing.Changed = true;
        return sheet;
    }
}

/// <summary>Лист оформления: его формат и основная надпись.</summary>
internal sealed class StandInLayoutSheet : ILayoutSheet, SheetFormat
{
    /// <summary>Стандартные форматы в книжной ориентации: ширина × высота, мм.</summary>
    private static readonly Dictionary<ksDocumentFormatEnum, (double W, double H)> Sizes = new()
    {
        [ksDocumentFormatEnum.ksFormatA0] = (841, 1189),
        [ksDocumentFormatEnum.ksFormatA1] = (594, 841),
        [ksDocumentFormatEnum.ksFormatA2] = (420, 594),
        [ksDocumentFormatEnum.ksFormatA3] = (297, 420),
        [ksDocumentFormatEnum.ksFormatA4] = (210, 297),
        [ksDocumentFormatEnum.ksFormatA5] = (148, 210),
    };

    private readonly StandInDrawing _drawing;
    private readonly StandInStamp _stamp;
    private double _userWidth = 210, _userHeight = 297;

    public StandInLayoutSheet(StandInDrawing drawing)
    {
        _drawing = drawing;
        _stamp = new StandInStamp(drawing);
    }

    public object? Format => this;
    public IStamp? Stamp => _stamp;

    public bool Update()
    {
        _drawing.Changed = true;
        return true;
    }

    ksDocumentFormatEnum ISheetFormat.Format { get; set; } = ksDocumentFormatEnum.ksFormatA4;

    private ksDocumentFormatEnum Kind => ((ISheetFormat)this).Format;

    private bool _vertical = true;

    public bool VerticalOrientation
    {
        get => Kind == ksDocumentFormatEnum.ksFormatUser ? _userHeight >= _userWidth : _vertical;
        set => _vertical = value;
    }

    public double FormatWidth
    {
        get => Kind == ksDocumentFormatEnum.ksFormatUser ? _userWidth : _vertical ? Sizes[Kind].W : Sizes[Kind].H;
        set => _userWidth = value;
    }

    public double FormatHeight
    {
        get => Kind == ksDocumentFormatEnum.ksFormatUser ? _userHeight : _vertical ? Sizes[Kind].H : Sizes[Kind].W;
        set => _userHeight = value;
    }

    internal JsonObject Store() => new()
    {
        ["format"] = Kind.ToString(), ["vertical"] = _vertical, ["width"] = _userWidth, ["height"] = _userHeight,
        ["stamp"] = _stamp.Store(),
    };

    internal void Load(JsonObject data)
    {
        if (Enum.TryParse<ksDocumentFormatEnum>((string?)data["format"], out var format)) ((ISheetFormat)this).Format = format;
        _vertical = (bool?)data["vertical"] ?? true;
        _userWidth = (double?)data["width"] ?? 210;
        _userHeight = (double?)data["height"] ?? 297;
        if (data["stamp"] is JsonObject stamp) _stamp.Load(stamp);
    }
}

/// <summary>Основная надпись: графы по номерам; графы вне <see cref="Columns"/> нет.</summary>
internal sealed class StandInStamp(StandInDocument owner) : IStamp
{
    /// <summary>Номера граф, которые есть у подставной основной надписи.</summary>
    internal static readonly IReadOnlySet<int> Columns =
        new HashSet<int>([.. Enumerable.Range(1, 32), .. Enumerable.Range(40, 10), .. Enumerable.Range(110, 30)]);

    private readonly Dictionary<int, StandInText> _cells = [];

    public IText? get_Text(int columnId) => Columns.Contains(columnId) ? Cell(columnId) : null;

    private StandInText Cell(int columnId)
    {
        if (!_cells.TryGetValue(columnId, out var cell))
            _cells[columnId] = cell = new StandInText(() => owner.Changed = true);
        return cell;
    }

    public bool Update() => true;

    internal JsonObject Store()
    {
        var data = new JsonObject();
        foreach (var (column, cell) in _cells.OrderBy(c => c.Key))
            if (!string.IsNullOrEmpty(cell.Str)) data[column.ToString(CultureInfo.InvariantCulture)] = cell.Str;
        return data;
    }

    internal void Load(JsonObject data)
    {
        foreach (var (key, value) in data)
            if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var column) && Columns.Contains(column))
                Cell(column).Str = (string?)value ?? "";
    }
}

/// <summary>Технические требования: один текст.</summary>
internal sealed class StandInTechnicalDemand(StandInDocument owner) : ITechnicalDemand
{
    internal StandInText Text { get; } = new(() => owner.Changed = true);

    object? ITechnicalDemand.Text => Text;

    public bool Update() => true;
}

/// <summary>Неуказанная шероховатость чертежа.</summary>
internal sealed class StandInSpecRough(StandInDocument owner) : ISpecRough
{
    public ksRoughSignEnum SignType { get; set; }
    public string Text { get; set; } = "";
    public bool AddSign { get; set; }
    public bool AutoPlacement { get; set; }
    public bool IsCreated { get; private set; }

    public bool Update()
    {
        IsCreated = true;
        owner.Changed = true;
        return true;
    }

    internal JsonObject Store() => new()
    {
        ["sign"] = SignType.ToString(), ["text"] = Text, ["addSign"] = AddSign, ["auto"] = AutoPlacement, ["created"] = IsCreated,
    };

    internal void Load(JsonObject data)
    {
        if (Enum.TryParse<ksRoughSignEnum>((string?)data["sign"], out var sign)) SignType = sign;
        Text = (string?)data["text"] ?? "";
        AddSign = (bool?)data["addSign"] ?? false;
        AutoPlacement = (bool?)data["auto"] ?? false;
        IsCreated = (bool?)data["created"] ?? false;
    }
}
