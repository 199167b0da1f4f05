// Stand-in for GalacticScale's planet and star detail panels (PatchOnUIPlanetDetail,
// PatchOnUIStarDetail); not the real mod. Its prefixes take the place of the game's
// UIPlanetDetail.OnPlanetDataSet and UIStarDetail.OnStarDataSet: the same vein listing, under the
// names of GalacticScale's vein table (GSVeinType.insaneVeinTypes), with the group count of each
// vein type; the star panel also names the star's binary companion.
using System.Text;

namespace GalacticScale
{
    public static class PatchOnUIPlanetDetail
    {
        public static bool OnPlanetDataSet7Prefix(UIPlanetDetail __instance)
        {
            PlanetData planet = __instance.planet;
            __instance.nameText.text = planet.name;
            __instance.typeText.text = planet.type.ToString();
            long[] amounts = new long[25];
            int[] groups = new int[amounts.Length];
            AddVeins(planet, amounts);
            foreach (VeinGroup group in planet.veinGroups)
                if (group.count > 0 && (int)group.type < groups.Length)
                    groups[(int)group.type]++;
            var text = new StringBuilder();
            for (int type = 1; type < 25; type++)
            {
                if (amounts[type] == 0)
                    continue;
                string value = type == 7 ? (amounts[type] * VeinData.oilSpeedMultiplier).ToString("0.0000") + "/s" : amounts[type].ToString();
                text.Append(VeinName(type)).Append("  ").Append(value).Append("  (").Append(groups[type]).Append(" groups)\n");
            }
            __instance.resourceText.text = text.ToString();
            return false;
        }

        // Adds the planet's live veins' amounts by type.
        internal static void AddVeins(PlanetData planet, long[] amounts)
        {
            VeinData[] pool = planet.data.veinPool;
            for (int i = 1; i < planet.data.veinCursor; i++)
                if (pool[i].id == i)
                    amounts[(int)pool[i].type] += pool[i].amount;
        }

        /// <summary>The vein's name in GalacticScale's table, else "Vein" and its type.</summary>
        internal static string VeinName(int type)
        {
            return GSVeinType.insaneVeinTypes.TryGetValue((EVeinType)type, out string name) ? name : "Vein " + type;
        }
    }

    public static class PatchOnUIStarDetail
    {
        public static bool OnStarDataSet2(UIStarDetail __instance)
        {
            StarData star = __instance.star;
            GSStar gsStar = GS2.GetGSStar(star);
            __instance.typeText.text = star.type + (gsStar?.BinaryCompanion == null ? "" : " + " + gsStar.BinaryCompanion + " (" + GS2.GetGSStar(gsStar.BinaryCompanion).Type + ")");
            long[] amounts = new long[25];
            foreach (PlanetData planet in star.planets)
                if (planet.data != null)
                    PatchOnUIPlanetDetail.AddVeins(planet, amounts);
            var text = new StringBuilder();
            for (int type = 1; type < 25; type++)
            {
                if (amounts[type] == 0)
                    continue;
                string value = type == 7 ? (amounts[type] * VeinData.oilSpeedMultiplier).ToString("0.0000") + "/s" : amounts[type].ToString();
                text.Append(PatchOnUIPlanetDetail.VeinName(type)).Append("  ").Append(value).Append('\n');
            }
            __instance.resourceText.text = text.ToString();
            return false;
        }
    }
}
