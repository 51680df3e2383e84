namespace Kompas.Mcp.Core.Assemblies;

public sealed partial class AssemblyService
{
    private sealed partial record ResolvedSide
    {
        /// <summary>
        /// Сторона — именованный объект (плоскость, ось или начало координат) сборки либо
        /// компонента, а не грань, найденная по точке.
        /// </summary>
        public bool ByDatum => Datum is not null;
    }
}
