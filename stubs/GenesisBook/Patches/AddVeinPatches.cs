// Stand-in for GenesisBook's vein patches (not the real mod): a vein's animation state computed
// from its type, which the game asks for through GenesisBook's prefixes on VeinAnimStates. When
// the Astral runtime bridge is active, the bridge's AddVeinPatches answers in place of these.
using System;
using HarmonyLib;

namespace ProjectGenesis.Patches
{
    public static class AddVeinPatches
    {
        private delegate uint RefState(ref VeinData vein);

        private static RefState refState;
        private static Func<VeinData, uint> valueState;

        public static uint RefVeinDataToAnimDataState(ref VeinData vein)
        {
            return (uint)vein.type;
        }

        public static uint VeinDataToAnimDataState(VeinData vein)
        {
            return (uint)vein.type;
        }

        public static void Install(Harmony h)
        {
            Type bridge = AccessTools.TypeByName("Astral.GenesisBridge.BridgeBootstrap");
            Type active = bridge != null && (bool)bridge.GetField("Active").GetValue(null) ? AccessTools.TypeByName("Astral.GenesisBridge.AddVeinPatches") : typeof(AddVeinPatches);
            refState = (RefState)Delegate.CreateDelegate(typeof(RefState), AccessTools.Method(active, "RefVeinDataToAnimDataState"));
            valueState = (Func<VeinData, uint>)Delegate.CreateDelegate(typeof(Func<VeinData, uint>), AccessTools.Method(active, "VeinDataToAnimDataState"));
            h.Patch(AccessTools.Method(typeof(VeinAnimStates), "FactoryVeinState"), prefix: new HarmonyMethod(typeof(AddVeinPatches), nameof(FactoryVeinState)));
            h.Patch(AccessTools.Method(typeof(VeinAnimStates), "RawVeinState"), prefix: new HarmonyMethod(typeof(AddVeinPatches), nameof(RawVeinState)));
        }

        private static bool FactoryVeinState(PlanetFactory factory, int veinId, ref uint __result)
        {
            __result = refState(ref factory.veinPool[veinId]);
            return false;
        }

        private static bool RawVeinState(PlanetRawData data, int veinId, ref uint __result)
        {
            __result = valueState(data.veinPool[veinId]);
            return false;
        }
    }
}
