// Подставной КОМПАС-3D: то, что построение детали (src/Modeling/PartModeler*) вызывает у приложения,
// документов и объектов рисунка. Не САПР: построения детали (эскизы, операции, массивы) и рисования в
// эскизе и фрагменте подставной КОМПАС пока не делает — эти вызовы отвечают COMException. По-настоящему
// отвечают только ссылки (документа и объекта рисунка) и стороны углового размера.
using System.Runtime.InteropServices;
using Kompas6API5;

namespace KompasStandIn;

public sealed partial class StandInApplication
{
    public object? GetParamStruct(short structType) => throw NotModeled($"GetParamStruct({structType})");

    public object? Document2D() => throw NotModeled("Document2D");

    public object? GetDynamicArray(int type) => throw NotModeled($"GetDynamicArray({type})");

    /// <summary>Объект рисунка открытого графического документа по ссылкам документа и объекта.</summary>
    public object? TransferReference(int reference, int docReference) =>
        Open.OfType<StandInDocument2D>().FirstOrDefault(d => d.Reference == docReference)?
            .AllObjects.FirstOrDefault(o => o.Reference == reference);

    internal static COMException NotModeled(string member) =>
        new($"Подставной КОМПАС: {member} — построение детали и рисование в эскизе не поддерживаются.");
}

internal sealed partial class StandInDocument3D
{
    public bool DeleteObject(object entity) => throw StandInApplication.NotModeled("ksDocument3D.DeleteObject");
}

internal sealed partial class StandInPart
{
    public object? NewEntity(short objType) => throw StandInApplication.NotModeled($"ksPart.NewEntity({objType})");
}

internal partial class StandInDocument2D
{
    public int reference => Reference;

    public bool ksCreateDocument(ksDocumentParam param) => throw StandInApplication.NotModeled("ksCreateDocument");
    public bool ksSaveDocument(string fileName) => throw StandInApplication.NotModeled("ksSaveDocument");
    public bool ksCloseDocument() => throw StandInApplication.NotModeled("ksCloseDocument");
    public int ksNewGroup(short type) => throw StandInApplication.NotModeled("ksNewGroup");
    public int ksEndGroup() => throw StandInApplication.NotModeled("ksEndGroup");
    public object? GetFragment() => throw StandInApplication.NotModeled("GetFragment");
    public int ksTextEx(ksTextParam param, int align) => throw StandInApplication.NotModeled("ksTextEx");
    public double ksGetTextLengthFromReference(int reference) => throw StandInApplication.NotModeled("ksGetTextLengthFromReference");
    public int ksConvertTextToCurve(int reference) => throw StandInApplication.NotModeled("ksConvertTextToCurve");
    public int ksPoint(double x, double y, int style) => throw StandInApplication.NotModeled("ksPoint");
    public int ksLineSeg(double x1, double y1, double x2, double y2, int style) => throw StandInApplication.NotModeled("ksLineSeg");
    public int ksCircle(double xc, double yc, double radius, int style) => throw StandInApplication.NotModeled("ksCircle");

    public int ksArcByAngle(double xc, double yc, double radius, double angle1, double angle2, short direction, int style) =>
        throw StandInApplication.NotModeled("ksArcByAngle");

    public int ksArcBy3Points(double x1, double y1, double x2, double y2, double x3, double y3, int style) =>
        throw StandInApplication.NotModeled("ksArcBy3Points");

    public int ksEllipse(ksEllipseParam param) => throw StandInApplication.NotModeled("ksEllipse");
    public int ksRegularPolygon(ksRegularPolygonParam param) => throw StandInApplication.NotModeled("ksRegularPolygon");
    public int ksNurbs(short order, bool closed, int style) => throw StandInApplication.NotModeled("ksNurbs");
    public int ksNurbsPoint(double x, double y, double weight) => throw StandInApplication.NotModeled("ksNurbsPoint");
    public int ksEndObj() => throw StandInApplication.NotModeled("ksEndObj");
    public object? ksObjectsOfType(int objType) => throw StandInApplication.NotModeled("ksObjectsOfType");
    public int ksDeleteObj(int reference) => throw StandInApplication.NotModeled("ksDeleteObj");

    public bool ksGetObjGabarit(int reference, out double x1, out double y1, out double x2, out double y2) =>
        throw StandInApplication.NotModeled("ksGetObjGabarit");

    public object? SymmetryObjects(object objects, double x1, double y1, double x2, double y2, bool copy, bool mirrorTexts,
        bool keepAssociation) => throw StandInApplication.NotModeled("SymmetryObjects");
}

internal sealed partial class StandInAngleDimension
{
    public object? BaseObject1 { get; set; }
    public object? BaseObject2 { get; set; }
}
