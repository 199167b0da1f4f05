namespace Astral.GenesisBridge
{
    /// <summary>
    /// Takes the place of GenesisBook's AddVeinPatches while the bridge is active: a vein's
    /// animation state from its type. WorldResources29B patches these methods then.
    /// </summary>
    public static class AddVeinPatches
    {
        public static uint RefVeinDataToAnimDataState(ref VeinData vein)
        {
            return (uint)vein.type;
        }

        public static uint VeinDataToAnimDataState(VeinData vein)
        {
            return (uint)vein.type;
        }
    }
}
