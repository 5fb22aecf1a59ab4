namespace Gluttony.Raid
{
    /// <summary>
    /// A settlement building on the grid. A tent at level 2, or one being upgraded, covers 3x3
    /// cells; everything else 2x2, the same rule RaidSessionData.Validate applies to saves.
    /// </summary>
    public sealed class RaidBuilding
    {
        public int X { get; set; } public int Z { get; set; } public RaidBuildingKind Kind { get; set; } public int Level { get; set; } public int Raids { get; set; }
        public bool MaterialsReserved { get; set; } public bool Finished { get; set; } public bool Upgrading { get; set; }
        public int Size => Kind == RaidBuildingKind.Tent && (Level >= 2 || Upgrading) ? 3 : 2;
    }
}
