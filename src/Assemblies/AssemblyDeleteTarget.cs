namespace Kompas.Mcp.Core.Assemblies;

/// <summary>Что удаляется: компонент со всем его деревом — или только сопряжение.</summary>
public enum AssemblyDeleteTarget { Component, Mate }
