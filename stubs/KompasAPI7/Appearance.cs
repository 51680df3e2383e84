// Заглушка интероп-сборки KompasAPI7, часть цвета и отделки (src/Appearance): только члены, которые
// вызывает src. Написана по вызывающему коду, а не по сборке производителя.
using Kompas6Constants3D;

namespace KompasAPI7;

/// <summary>Карты текстуры объекта: файл, плитка, сдвиг и поворот у каждого вида карты.</summary>
public partial interface ITexturesParam
{
    /// <summary>Файл карты; пусто — карты нет.</summary>
    string get_TextureFileName(ksTextureTypeEnum type);
    void set_TextureFileName(ksTextureTypeEnum type, string value);

    /// <summary>Ширина плитки, мм.</summary>
    double get_TextureWidth(ksTextureTypeEnum type);
    void set_TextureWidth(ksTextureTypeEnum type, double value);

    /// <summary>Высота плитки, мм.</summary>
    double get_TextureHeight(ksTextureTypeEnum type);
    void set_TextureHeight(ksTextureTypeEnum type, double value);

    /// <summary>Сдвиг вдоль грани по X, мм.</summary>
    double get_TextureDx(ksTextureTypeEnum type);
    void set_TextureDx(ksTextureTypeEnum type, double value);

    /// <summary>Сдвиг вдоль грани по Y, мм.</summary>
    double get_TextureDy(ksTextureTypeEnum type);
    void set_TextureDy(ksTextureTypeEnum type, double value);

    /// <summary>Поворот, градусы, без знака.</summary>
    double get_TextureAngle(ksTextureTypeEnum type);
    void set_TextureAngle(ksTextureTypeEnum type, double value);

    /// <summary>Применить записанное; false — не принято.</summary>
    bool Update();
}

/// <summary>Цветовой параметр объекта API7.</summary>
public partial interface IColorParam7
{
    /// <summary>Откуда цвет: свой, от владельца или от источника.</summary>
    ksUseColorEnum UseColor { get; set; }

    /// <summary>Цвет (COLORREF) и оптика; <paramref name="transparency"/> — непрозрачность, 1 — сплошное.</summary>
    bool GetAdvancedColor(out int color, out double ambient, out double diffuse, out double specularity,
        out double shininess, out double transparency, out double emission);

    /// <summary>Задать цвет и оптику; <paramref name="transparency"/> — непрозрачность.</summary>
    bool SetAdvancedColor(int color, double ambient, double diffuse, double specularity,
        double shininess, double transparency, double emission);
}

/// <summary>Объект модели API7.</summary>
public partial interface IModelObject
{
    bool Update();
}

/// <summary>Тело API7.</summary>
public partial interface IBody7
{
    bool Update();
}
