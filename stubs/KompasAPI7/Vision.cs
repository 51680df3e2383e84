// Заглушка интероп-сборки KompasAPI7: то, что снимок модели вызывает у 3D-документа.
namespace KompasAPI7;

public partial interface IKompasDocument3D
{
    /// <summary>Скрыта ли вся вспомогательная геометрия.</summary>
    bool HideAllAuxiliaryGeom { get; set; }
}
