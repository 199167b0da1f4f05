// Stand-in for the game's vein animation states (not the real game code): the state a vein's
// model is drawn with, read from a built factory's vein (by reference) or from a planet's raw
// vein data (a planet with no factory yet). GenesisBook's patches hand both to its AddVeinPatches.
public static class VeinAnimStates
{
    public static uint FactoryVeinState(PlanetFactory factory, int veinId)
    {
        return (uint)factory.veinPool[veinId].type;
    }

    public static uint RawVeinState(PlanetRawData data, int veinId)
    {
        return (uint)data.veinPool[veinId].type;
    }
}
