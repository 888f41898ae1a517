using System;

namespace AutoVerk.Skills.Farm
{
    /// <summary>
    /// Spot is a struct, so a changed copy must be written back to take effect.
    /// </summary>
    public struct Spot { public int Index; public double X, Z, PathX, PathZ; }

    /// <summary>What a spot holds now.</summary>
    public enum SpotState { Empty, Cultivated, Planted, Loose, Taken, Blocked, Water }
}
