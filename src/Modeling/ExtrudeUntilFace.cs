namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Ограничение выдавливания до заданной грани: проверка параметров до обращения к КОМПАС.
/// </summary>
public static class ExtrudeUntilFace
{
    /// <summary>
    /// Проверяет набор параметров <c>create_extrude</c>. <paramref name="depthGiven"/> — передана ли
    /// глубина.
    /// </summary>
    public static void Validate(bool depthGiven, bool throughAll, int? untilFace)
    {
        if (untilFace is not null)
        {
            // why: проверка ДО того, как параметры уйдут в КОМПАС — иначе человек не узнал бы,
            // что задал две взаимоисключающие глубины.
            if (untilFace < 0)
            {
                // Only negatives are rejected, so index zero passes. This check runs before the
                // conflict checks and is reported first.
                throw new ArgumentOutOfRangeException(nameof(untilFace),
                    "Индекс грани не может быть отрицательным. Сверьтесь с list_faces.");
            }

            if (throughAll)
            {
                throw new ArgumentException(
                    "untilFace и throughAll исключают друг друга: «до грани» задаёт конец сам, «насквозь» " +
                    "идёт через всю деталь. Оставьте один.", nameof(untilFace));
            }

            if (depthGiven)
            {
                throw new ArgumentException(
                    "untilFace и depth исключают друг друга: длину выдавливания определяет целевая грань. " +
                    "Уберите depth (или untilFace, если нужна именно глубина).", nameof(untilFace));
            }
        }

        if (throughAll && depthGiven)
        {
            throw new ArgumentException(
                "throughAll и depth исключают друг друга: «насквозь» идёт через всю деталь, глубина ему не нужна. " +
                "Уберите depth (или throughAll, если нужна именно глубина).", nameof(throughAll));
        }
    }
}
