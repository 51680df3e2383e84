/*
 * Judges a face deletion by the volumes and face counts before and after. It warns when a solid
 * turned into an open shell or when the geometry looks untouched, and returns null otherwise.
 */
namespace Kompas.Mcp.Core.Validation;

/// <summary>
/// Удаление граней: тело должно остаться твёрдым, а геометрия — измениться.
/// </summary>
public sealed record FaceRemoved(bool SaveBody = true) : BuildExpectation
{
    /// <summary>Запас на округление объёмов, в мм³.</summary>
    private const double VolumeTolerance = 1e-6;

    public override bool NeedsBox => false;

    /// <summary>
    /// Face counts are used only when the volume stayed the same.
    /// </summary>
    public override bool NeedsFaces => true;

    public override string? Check(PartBuildState? before, PartBuildState after)
    {
        // Without both volumes nothing can be judged.
        if (before?.Volume is not { } beforeVolume || after.Volume is not { } afterVolume)
            return null;

        // A drop from a real volume to about zero means an open shell, but this is reported only
        // when SaveBody asks to keep a solid.
        if (beforeVolume > VolumeTolerance && Math.Abs(afterVolume) <= VolumeTolerance)
            return SaveBody
                ? BuildVerification.Warn(
                    "тело перестало быть твёрдым: объём 0 — на месте удалённых граней осталась дыра " +
                    "(открытая оболочка). Удалите грань вместе со смежными или смените набор граней")
                : null;

        // Any volume change above 1e-6 mm³ counts as success.
        if (Math.Abs(afterVolume - beforeVolume) > VolumeTolerance)
            return null;

        // When the volume is equal, fewer faces still counts as success.
        if (before.Faces is { } facesBefore && after.Faces is { } facesAfter)
            return facesAfter >= facesBefore
                ? BuildVerification.Warn(
                    $"грани удалены, а ни объём ({BuildVerification.Volume(afterVolume)} мм³), " +
                    $"ни число граней ({facesAfter}) не изменились — геометрия осталась прежней, " +
                    "хотя операция отчиталась успехом")
                : null;

        // With no face counts, an unchanged volume gets a softer, hedged warning.
        return BuildVerification.Warn(
            $"объём не изменился ({BuildVerification.Volume(afterVolume)} мм³) — так бывает у грани-отпечатка, " +
            "копланарной соседям; проверьте list_faces, что грани ушли");
    }
}
