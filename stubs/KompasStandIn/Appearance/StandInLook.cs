// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Вид одного объекта модели (детали,
// компонента, тела, грани, операции): цвет, оптика, непрозрачность, откуда берётся цвет и три карты текстуры
// (рисунок, рельеф, вырез) с плиткой, сдвигом и поворотом. Объект, наследующий цвет, показывает вид того,
// от кого наследует; свои карты он держит всегда. Вид пишется в JSON документа и читается из него.
using System.Text.Json.Nodes;
using Kompas6Constants3D;
using KompasAPI7;

namespace KompasStandIn;

/// <summary>Вид объекта подставной модели.</summary>
internal sealed class StandInLook(int useColor)
{
    /// <summary>Серый КОМПАС по умолчанию.</summary>
    public const int DefaultColor = 0x909090;

    public int Color { get; private set; } = DefaultColor;
    public double Ambient { get; private set; } = 0.5;
    public double Diffuse { get; private set; } = 0.6;
    public double Specularity { get; private set; } = 0.8;
    public double Shininess { get; private set; } = 0.8;
    /// <summary>Непрозрачность: 1 — сплошное (в вызовах КОМПАС параметр называется transparency).</summary>
    public double Opacity { get; private set; } = 1;
    public double Emission { get; private set; } = 0.5;

    /// <summary>0 — свой цвет, 1 — от владельца, 2 — от источника.</summary>
    public int UseColor { get; set; } = useColor;

    /// <summary>Карты текстуры по видам.</summary>
    private readonly Dictionary<ksTextureTypeEnum, Map> _maps = [];

    /// <summary>Изменение вида — изменение документа.</summary>
    public Action? Changed { get; init; }

    /// <summary>Вид, который объект показывает: у наследующего — вид того, от кого он наследует.</summary>
    public StandInLook Shown(StandInLook? inherited) => UseColor != 0 && inherited is not null ? inherited : this;

    /// <summary>Цвет и оптика, как их видит КОМПАС: у наследующего — вид того, от кого он наследует.</summary>
    public bool Get(StandInLook? inherited, out int color, out double ambient, out double diffuse, out double specularity,
        out double shininess, out double opacity, out double emission)
    {
        var shown = Shown(inherited);
        (color, ambient, diffuse, specularity, shininess, opacity, emission) =
            (shown.Color, shown.Ambient, shown.Diffuse, shown.Specularity, shown.Shininess, shown.Opacity, shown.Emission);
        return true;
    }

    public bool Set(int color, double ambient, double diffuse, double specularity, double shininess, double opacity, double emission)
    {
        if (opacity is <= 0 or > 1 || double.IsNaN(opacity)) return false;
        (Color, Ambient, Diffuse, Specularity, Shininess, Opacity, Emission) =
            (color, ambient, diffuse, specularity, shininess, opacity, emission);
        Changed?.Invoke();
        return true;
    }

    public void SetUseColor(int value)
    {
        UseColor = value;
        Changed?.Invoke();
    }

    /// <summary>Своя текстура, рельеф или вырез (<see cref="ITexturesParam"/>).</summary>
    private Map MapOf(ksTextureTypeEnum type) => _maps.TryGetValue(type, out var map) ? map : _maps[type] = new Map();

    public string FileOf(ksTextureTypeEnum type) => MapOf(type).File;

    /// <summary>Новый файл карты сбрасывает её плитку к 100 мм и раскладку к нулю; нечитаемую картинку КОМПАС не берёт.</summary>
    public void SetFile(ksTextureTypeEnum type, string value)
    {
        var map = MapOf(type);
        var file = string.IsNullOrEmpty(value) || !IsPicture(value) ? "" : value;
        if (file != map.File) _maps[type] = new Map { File = file };
        Changed?.Invoke();
    }

    public double Width(ksTextureTypeEnum type) => MapOf(type).Width;
    public double Height(ksTextureTypeEnum type) => MapOf(type).Height;
    public double Dx(ksTextureTypeEnum type) => MapOf(type).Dx;
    public double Dy(ksTextureTypeEnum type) => MapOf(type).Dy;
    public double Angle(ksTextureTypeEnum type) => MapOf(type).Angle;

    public void Place(ksTextureTypeEnum type, double? width = null, double? height = null, double? dx = null, double? dy = null,
        double? angle = null)
    {
        var map = MapOf(type);
        map.Width = width ?? map.Width;
        map.Height = height ?? map.Height;
        map.Dx = dx ?? map.Dx;
        map.Dy = dy ?? map.Dy;
        map.Angle = angle ?? map.Angle;
        Changed?.Invoke();
    }

    /// <summary>Картинка ли файл: PNG, JPEG или BMP по первым байтам.</summary>
    private static bool IsPicture(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[4];
            var read = stream.Read(head);
            return read >= 2 && ((head[0] == 0x89 && head[1] == (byte)'P') || (head[0] == 0xFF && head[1] == 0xD8)
                || (head[0] == (byte)'B' && head[1] == (byte)'M'));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
    }

    public JsonObject Store() => new()
    {
        ["color"] = Color, ["ambient"] = Ambient, ["diffuse"] = Diffuse, ["specularity"] = Specularity,
        ["shininess"] = Shininess, ["opacity"] = Opacity, ["emission"] = Emission, ["use"] = UseColor,
        ["maps"] = new JsonObject(_maps.Where(m => m.Value.File.Length > 0).Select(m => KeyValuePair.Create(
            ((int)m.Key).ToString(System.Globalization.CultureInfo.InvariantCulture), (JsonNode?)new JsonObject
            {
                ["file"] = m.Value.File, ["width"] = m.Value.Width, ["height"] = m.Value.Height,
                ["dx"] = m.Value.Dx, ["dy"] = m.Value.Dy, ["angle"] = m.Value.Angle,
            }))),
    };

    public void Load(JsonObject data)
    {
        Color = (int?)data["color"] ?? Color;
        Ambient = (double?)data["ambient"] ?? Ambient;
        Diffuse = (double?)data["diffuse"] ?? Diffuse;
        Specularity = (double?)data["specularity"] ?? Specularity;
        Shininess = (double?)data["shininess"] ?? Shininess;
        Opacity = (double?)data["opacity"] ?? Opacity;
        Emission = (double?)data["emission"] ?? Emission;
        UseColor = (int?)data["use"] ?? UseColor;
        _maps.Clear();
        if (data["maps"] is JsonObject maps)
            foreach (var (key, node) in maps)
                if (int.TryParse(key, out var type) && node is JsonObject m)
                    _maps[(ksTextureTypeEnum)type] = new Map
                    {
                        File = (string?)m["file"] ?? "", Width = (double?)m["width"] ?? 100, Height = (double?)m["height"] ?? 100,
                        Dx = (double?)m["dx"] ?? 0, Dy = (double?)m["dy"] ?? 0, Angle = (double?)m["angle"] ?? 0,
                    };
    }

    private sealed class Map
    {
        public string File { get; init; } = "";
        public double Width { get; set; } = 100;
        public double Height { get; set; } = 100;
        public double Dx { get; set; }
        public double Dy { get; set; }
        public double Angle { get; set; }
    }
}

/// <summary>Объект с видом: карты текстуры (<see cref="ITexturesParam"/>) берутся из его <see cref="Look"/>.</summary>
internal interface IStandInLooked : ITexturesParam
{
    StandInLook Look { get; }

    string ITexturesParam.get_TextureFileName(ksTextureTypeEnum type) => Look.FileOf(type);
    void ITexturesParam.set_TextureFileName(ksTextureTypeEnum type, string value) => Look.SetFile(type, value);
    double ITexturesParam.get_TextureWidth(ksTextureTypeEnum type) => Look.Width(type);
    void ITexturesParam.set_TextureWidth(ksTextureTypeEnum type, double value) => Look.Place(type, width: value);
    double ITexturesParam.get_TextureHeight(ksTextureTypeEnum type) => Look.Height(type);
    void ITexturesParam.set_TextureHeight(ksTextureTypeEnum type, double value) => Look.Place(type, height: value);
    double ITexturesParam.get_TextureDx(ksTextureTypeEnum type) => Look.Dx(type);
    void ITexturesParam.set_TextureDx(ksTextureTypeEnum type, double value) => Look.Place(type, dx: value);
    double ITexturesParam.get_TextureDy(ksTextureTypeEnum type) => Look.Dy(type);
    void ITexturesParam.set_TextureDy(ksTextureTypeEnum type, double value) => Look.Place(type, dy: value);
    double ITexturesParam.get_TextureAngle(ksTextureTypeEnum type) => Look.Angle(type);
    void ITexturesParam.set_TextureAngle(ksTextureTypeEnum type, double value) => Look.Place(type, angle: value);
}
