namespace JalsaTec
{
    /// <summary>
    /// Items of the drive release 20, kept in RemovedAlternatives32 and MegaTargets21. No Register
    /// step creates them, so their IDs are the first free ones after 8301.
    /// </summary>
    internal static class JOSE20
    {
        internal const int Phaser = 8302;
        internal const int Graviton = 8303;
        internal const int Excimer = 8304;
        internal const int Tachyon = 8305;
        internal const int PhasonMotor = 8306;
        internal const int DriveMatrix = 8307;
    }

    /// <summary>
    /// The refined metals and fluids of release 29B that release 37A names in AdvancedChemistry37H.
    /// </summary>
    internal static class JOSE37A
    {
        internal const int GermaniumMetal = Plugin.Germanium29B;
        internal const int ZirconiumMetal = Plugin.Zirconium29B;
        internal const int MercuryMetal = Plugin.Mercury29B;
        internal const int MagmaMetal = Plugin.Magma29B;
        internal const int PetroCrystalMetal = Plugin.PetroCrystal29;
    }
}
