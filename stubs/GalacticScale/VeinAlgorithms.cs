// Stand-in for GalacticScale's vein generation (VeinAlgorithms); not the real mod. It takes the
// place of the game's PlanetAlgorithm.GenerateVeins: the GS2 and GS2W generators draw each
// planet's vein groups from its vein settings (shared by the planets of a theme), the vanilla
// generator from the theme's vein arrays; then the veins are written into the planet's raw data.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GalacticScale
{
    public static class VeinAlgorithms
    {
        private static readonly Dictionary<int, GSVeinSettings> themeSettings = new Dictionary<int, GSVeinSettings>();
        private static readonly object generating = new object();

        /// <summary>Prefix on the game's GenerateVeins: the generator chosen in the settings places the
        /// planet's veins instead.</summary>
        internal static bool GenerateVeins(PlanetAlgorithm __instance)
        {
            var planet = (PlanetData)AccessTools.Field(typeof(PlanetAlgorithm), "planet").GetValue(__instance);
            GSPlanet gsPlanet = GS2.GetGSPlanet(planet);
            gsPlanet.random = new DotNet35Random(planet.seed);
            if (GS2.Config.Generator == "Vanilla")
                GenerateVeinsVanillaLocked(gsPlanet);
            else if (GS2.Config.Generator == "GS2W")
                GenerateVeinsGS2WLocked(gsPlanet);
            else
                GenerateVeinsGS2Locked(gsPlanet);
            return false;
        }

        public static void GenerateVeinsGS2Locked(GSPlanet gsPlanet)
        {
            lock (generating)
            {
                InitializeFromVeinSettings(gsPlanet);
                DistributeVeinTypes(gsPlanet);
                AddSpecialVeins(gsPlanet);
                Place(gsPlanet, 1f);
            }
        }

        /// <summary>As GS2, with vein amounts weighted by the planet's size (radius 200 weighs 1).</summary>
        public static void GenerateVeinsGS2WLocked(GSPlanet gsPlanet)
        {
            lock (generating)
            {
                InitializeFromVeinSettings(gsPlanet);
                DistributeVeinTypes(gsPlanet);
                AddSpecialVeins(gsPlanet);
                Place(gsPlanet, gsPlanet.planetData.radius / 200f);
            }
        }

        /// <summary>The theme's arrays: for each vein type, spots groups of count-weighted size and
        /// opacity-weighted richness.</summary>
        public static void GenerateVeinsVanillaLocked(GSPlanet gsPlanet)
        {
            lock (generating)
            {
                gsPlanet.veins.Clear();
                InitializeFromThemeProto(gsPlanet, LDB.themes.Select(gsPlanet.planetData.theme), out int[] spots, out float[] counts, out float[] opacity);
                for (int type = 1; type < spots.Length; type++)
                {
                    var generator = GSVeinType.Generate((EVeinType)type, spots[type], spots[type], opacity[type], opacity[type],
                        System.Math.Max(1, (int)(counts[type] * 4)), System.Math.Max(1, (int)(counts[type] * 6)), false);
                    gsPlanet.veins.AddRange(generator.Draw(gsPlanet.random));
                }
                AddSpecialVeins(gsPlanet);
                Place(gsPlanet, 1f);
            }
        }

        /// <summary>Gives the planet the vein settings of its theme (one settings object shared by the
        /// theme's planets, made from the theme's vein spots) and clears its drawn veins.</summary>
        public static void InitializeFromVeinSettings(GSPlanet gsPlanet)
        {
            gsPlanet.veins.Clear();
            if (gsPlanet.veinSettings != null)
                return;
            int theme = gsPlanet.planetData.theme;
            if (!themeSettings.TryGetValue(theme, out GSVeinSettings settings))
            {
                settings = new GSVeinSettings();
                int[] spots = LDB.themes.Select(theme)?.VeinSpot ?? new int[0];
                for (int type = 1; type <= spots.Length; type++)
                    if (spots[type - 1] > 0)
                        settings.VeinTypes.Add(GSVeinType.Generate((EVeinType)type, spots[type - 1], spots[type - 1] + 1, 0.8f, 1.2f, 4, 8, false));
                themeSettings[theme] = settings;
            }
            gsPlanet.veinSettings = settings;
        }

        /// <summary>Draws the groups of every vein type of the settings but the rare ones.</summary>
        public static void DistributeVeinTypes(GSPlanet gsPlanet)
        {
            foreach (GSVeinType generator in gsPlanet.veinSettings.VeinTypes)
                if (!generator.rare)
                    gsPlanet.veins.AddRange(generator.Draw(gsPlanet.random));
        }

        /// <summary>The theme's vein arrays, indexed by vein type: spots (groups), counts (vein count
        /// weight) and opacity (richness). The game's themes give the spots (VeinSpot[type - 1]); a
        /// type with spots weighs 1 in the other two.</summary>
        public static void InitializeFromThemeProto(GSPlanet gsPlanet, ThemeProto theme, out int[] spots, out float[] counts, out float[] opacity)
        {
            int[] veinSpot = theme?.VeinSpot ?? new int[0];
            spots = new int[veinSpot.Length + 1];
            counts = new float[spots.Length];
            opacity = new float[spots.Length];
            for (int type = 1; type < spots.Length; type++)
            {
                spots[type] = veinSpot[type - 1];
                counts[type] = spots[type] > 0 ? 1f : 0f;
                opacity[type] = spots[type] > 0 ? 1f : 0f;
            }
        }

        /// <summary>A planet whose star, or that star's binary companion, is a neutron star or a black
        /// hole gets the groups of the rare vein types of its settings.</summary>
        public static void AddSpecialVeins(GSPlanet gsPlanet)
        {
            StarData starData = gsPlanet.planetData.star;
            GSStar star = GS2.GetGSStar(starData);
            bool special = Special(starData.type);
            if (star.BinaryCompanion != null)
                special |= Special(GS2.GetGSStar(star.BinaryCompanion).Type);
            if (!special || gsPlanet.veinSettings == null)
                return;
            foreach (GSVeinType generator in gsPlanet.veinSettings.VeinTypes)
                if (generator.rare)
                    gsPlanet.veins.AddRange(generator.Draw(gsPlanet.random));
        }

        private static bool Special(EStarType type)
        {
            return type == EStarType.NeutronStar || type == EStarType.BlackHole;
        }

        /// <summary>Writes the drawn groups into the planet's raw data: each group's veins side by side
        /// around its direction, on the surface.</summary>
        private static void Place(GSPlanet gsPlanet, float weight)
        {
            PlanetData planet = gsPlanet.planetData;
            PlanetRawData raw = planet.data;
            short group = 0;
            foreach (GSVein vein in gsPlanet.veins)
            {
                group++;
                VeinProto proto = LDB.veins.Select((int)vein.type);
                Vector3 side = Vector3.Cross(vein.direction, Vector3.up).normalized;
                if (side.sqrMagnitude < 0.1f)
                    side = Vector3.Cross(vein.direction, Vector3.right).normalized;
                for (int k = 0; k < vein.count; k++)
                {
                    Vector3 dir = (vein.direction * planet.radius + side * (k * 2.5f)).normalized;
                    raw.AddVeinData(new VeinData
                    {
                        type = vein.type,
                        groupIndex = group,
                        amount = (int)(vein.richness * weight * gsPlanet.random.Next(60000, 120000)),
                        productId = proto == null ? 0 : proto.MiningItem,
                        modelIndex = (short)(proto == null ? 0 : proto.ModelIndex),
                        pos = dir * raw.QueryHeight(dir)
                    });
                }
            }
            planet.SummarizeVeinGroups();
        }
    }
}
