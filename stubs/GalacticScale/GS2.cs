// Stand-in for GalacticScale's core (GS2, GSStar, GSPlanet); not the real mod. GS2 holds the
// settings, the stars GalacticScale made for the galaxy (with their binary companions) and a
// GSPlanet per planet whose veins it generates.
using System.Collections.Generic;
using System.Linq;

namespace GalacticScale
{
    public static class GS2
    {
        public static GS2MainSettings Config;
        public static readonly List<GSStar> stars = new List<GSStar>();
        private static readonly Dictionary<PlanetData, GSPlanet> planets = new Dictionary<PlanetData, GSPlanet>();

        public static GSStar GetGSStar(StarData star)
        {
            return stars.FirstOrDefault(s => s.starData == star);
        }

        public static GSStar GetGSStar(string name)
        {
            return stars.FirstOrDefault(s => s.Name == name);
        }

        public static GSPlanet GetGSPlanet(PlanetData planet)
        {
            if (!planets.TryGetValue(planet, out GSPlanet gsPlanet))
                planets[planet] = gsPlanet = new GSPlanet { planetData = planet };
            return gsPlanet;
        }

        /// <summary>Postfix on UniverseGen.CreateGalaxy: the GalacticScale generators give each star its
        /// GSStar, and about one star in four a binary companion of a type drawn from its seed. The
        /// vanilla generator leaves the galaxy as the game made it, without GalacticScale stars.</summary>
        internal static void GalaxyCreated(GalaxyData __result)
        {
            stars.Clear();
            planets.Clear();
            if (Config.Generator == "Vanilla")
                return;
            foreach (StarData star in __result.stars)
            {
                var gsStar = new GSStar { Name = star.name, Type = star.type, starData = star };
                stars.Add(gsStar);
                var random = new DotNet35Random(star.seed ^ 0x42494E);
                if (random.NextDouble() >= 0.25)
                    continue;
                var companion = new GSStar { Name = star.name + " B", Type = (EStarType)random.Next(0, 5) };
                gsStar.BinaryCompanion = companion.Name;
                stars.Add(companion);
                GalacticScalePlugin.Log.LogInfo("GS2 binary | " + star.name + " (" + star.type + ") + " + companion.Name + " (" + companion.Type + ")");
            }
        }

        /// <summary>Postfix on PlanetModelingManager.LoadingPlanetFactoryMain: once a planet is loaded
        /// (the player arrives), its vein labels are shown.</summary>
        internal static void PlanetLoaded(PlanetData planet, bool __result)
        {
            if (!__result)
                return;
            Config.labelledPlanet = planet;
            Config.UpdateVeinDetail(null);
        }
    }

    public class GSStar
    {
        public string Name;
        public EStarType Type;
        /// <summary>The name of the star's binary companion; null when it has none.</summary>
        public string BinaryCompanion;
        /// <summary>The game's star; null for a binary companion, which is GalacticScale's own.</summary>
        public StarData starData;
    }

    public class GSPlanet
    {
        public PlanetData planetData;
        public GSVeinSettings veinSettings;
        /// <summary>The vein groups drawn for the planet, placed on its surface by the generators.</summary>
        public readonly List<GSVein> veins = new List<GSVein>();
        internal DotNet35Random random;
    }
}
