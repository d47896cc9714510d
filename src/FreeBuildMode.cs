namespace Alvelia.Features;

/// <summary>Which pieces FreeBuild makes free; each mode includes the ones before it.</summary>
public enum FreeBuildMode
{
    Off,
    StructuresOnly,
    StructuresAndFurniture,
    Everything,
}
