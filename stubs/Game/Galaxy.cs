// Stand-in for the game's galaxy, star, planet and vein data (GalaxyData, StarData, PlanetData,
// PlanetRawData, VeinData, PlanetAlgorithm, PlanetModelingManager) in Assembly-CSharp.
// Not the real game code: written from what 002_JalsaTec/src calls, with plain bodies.
using System;
using UnityEngine;

public enum EStarType
{
    MainSeqStar = 0,
    GiantStar = 1,
    WhiteDwarf = 2,
    NeutronStar = 3,
    BlackHole = 4
}

public enum EPlanetType
{
    None = 0,
    Vocano = 1,
    Ocean = 2,
    Desert = 3,
    Ice = 4,
    Gas = 5
}

public enum EVeinType : byte
{
    None = 0,
    Iron = 1,
    Copper = 2,
    Silicium = 3,
    Titanium = 4,
    Stone = 5,
    Coal = 6,
    Oil = 7
}

public class GalaxyData
{
    public int seed;
    public int starCount;
    public StarData[] stars = new StarData[0];
    public int birthStarId;
    public int birthPlanetId;

    public PlanetData PlanetById(int planetId)
    {
        foreach (StarData star in stars)
        {
            if (star == null || star.planets == null)
                continue;
            foreach (PlanetData planet in star.planets)
            {
                if (planet != null && planet.id == planetId)
                    return planet;
            }
        }
        return null;
    }
}

public class StarData
{
    public GalaxyData galaxy;
    public int id;
    public int index;
    public int seed;
    public string name;
    public EStarType type;
    public int planetCount;
    public PlanetData[] planets = new PlanetData[0];
}

public class PlanetData
{
    public GalaxyData galaxy;
    public StarData star;
    public int id;
    public int index;
    public int seed;
    public int theme;
    public string name;
    public EPlanetType type;
    public float radius;
    public float waterHeight;
    public float orbitRadius;
    public PlanetData orbitAroundPlanet;
    public PlanetRawData data;
    public PlanetFactory factory;
    public bool factoryLoaded;
    public bool factoryLoading;
    public int factingCompletedStage;
    public VeinGroup[] veinGroups = new VeinGroup[0];

    // Rebuilds veinGroups from the raw vein pool: per group its type, vein count, total amount
    // and mean position.
    public void SummarizeVeinGroups()
    {
        if (data == null)
            return;
        int groups = 0;
        for (int i = 1; i < data.veinCursor; i++)
        {
            if (data.veinPool[i].id == i)
                groups = Math.Max(groups, data.veinPool[i].groupIndex + 1);
        }
        VeinGroup[] result = new VeinGroup[groups];
        for (int i = 1; i < data.veinCursor; i++)
        {
            VeinData vein = data.veinPool[i];
            if (vein.id != i || vein.groupIndex <= 0)
                continue;
            result[vein.groupIndex].type = vein.type;
            result[vein.groupIndex].count++;
            result[vein.groupIndex].amount += vein.amount;
            result[vein.groupIndex].pos += vein.pos;
        }
        for (int g = 0; g < groups; g++)
        {
            if (result[g].count > 0)
                result[g].pos = result[g].pos / result[g].count;
        }
        veinGroups = result;
    }
}

public struct VeinGroup
{
    public EVeinType type;
    public Vector3 pos;
    public int count;
    public long amount;
}

public struct VeinData
{
    public static float oilSpeedMultiplier = 4E-05f;

    public int id;
    public EVeinType type;
    public short modelIndex;
    public short groupIndex;
    public int amount;
    public int productId;
    public Vector3 pos;
    public int minerCount;
}

public partial class PlanetRawData
{
    public VeinData[] veinPool = new VeinData[64];
    public int veinCursor = 1;
    // The surface is a sphere of this radius.
    public float radius;

    public int AddVeinData(VeinData vein)
    {
        if (veinCursor >= veinPool.Length)
            Array.Resize(ref veinPool, veinPool.Length * 2);
        vein.id = veinCursor;
        veinPool[veinCursor] = vein;
        return veinCursor++;
    }

    // Surface height in the direction of vpos: the radius plus the terrain's height there.
    public float QueryHeight(Vector3 vpos)
    {
        return radius + heightData[TerrainCell(vpos)];
    }
}

// Planet generators: each fills a planet's raw data; GenerateVeins places its veins.
public partial class PlanetAlgorithm
{
    protected DotNet35Random random;
    protected PlanetData planet;

    public void Reset(int seed, PlanetData _planet)
    {
        random = new DotNet35Random(seed);
        planet = _planet;
    }

    // Places the theme's vein groups: for each vein type, VeinSpot[type - 1] groups of veins
    // around random directions on land, the veins of a group a little apart.
    public virtual void GenerateVeins()
    {
        PlanetRawData raw = planet.data;
        ThemeProto theme = LDB.themes.Select(planet.theme);
        if (raw == null || theme == null || theme.VeinSpot == null)
            return;
        short group = 0;
        for (int type = 1; type <= theme.VeinSpot.Length; type++)
        {
            VeinProto proto = LDB.veins.Select(type);
            for (int g = 0; g < theme.VeinSpot[type - 1]; g++)
            {
                group++;
                Vector3 dir;
                do
                    dir = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f).normalized;
                while (raw.QueryHeight(dir) < raw.radius);
                for (int k = 0; k < 5; k++)
                {
                    VeinData vein = new VeinData();
                    vein.type = (EVeinType)type;
                    vein.groupIndex = group;
                    // Every group gets exactly five veins of 1000 to 1999 each in this stub; the
                    // game's generators vary the vein count per group and scale amounts with the
                    // resource setting.
                    vein.amount = 1000 + random.Next(0, 1000);
                    vein.productId = proto == null ? 0 : proto.MiningItem;
                    vein.modelIndex = (short)(proto == null ? 0 : proto.ModelIndex);
                    Vector3 at = (dir + new Vector3(k % 2, k / 2 % 2, k / 4) * 0.008f).normalized;
                    vein.pos = at * raw.QueryHeight(at);
                    raw.AddVeinData(vein);
                }
            }
        }
    }
}

public static class PlanetModelingManager
{
    public static int[] veinProducts = new int[0];
    public static int[] veinModelIndexs = new int[0];
    public static int[] veinModelCounts = new int[0];
    public static VeinProto[] veinProtos = new VeinProto[0];
    private static int currentFactingStage;

    // Fills the per-vein-type lookup tables from the catalog.
    public static void PrepareWorks()
    {
        VeinProto[] veins = LDB.veins.dataArray;
        int length = 0;
        foreach (VeinProto v in veins)
            length = Math.Max(length, v.ID + 1);
        veinProducts = new int[length];
        veinModelIndexs = new int[length];
        veinModelCounts = new int[length];
        veinProtos = new VeinProto[length];
        foreach (VeinProto v in veins)
        {
            veinProducts[v.ID] = v.MiningItem;
            veinModelIndexs[v.ID] = v.ModelIndex;
            veinModelCounts[v.ID] = v.ModelCount;
            veinProtos[v.ID] = v;
        }
    }

    // Builds the planet's raw data: its generator places the veins.
    public static void ModelingPlanetMain(PlanetData planet)
    {
        planet.data = new PlanetRawData();
        planet.data.radius = planet.radius;
        PlanetAlgorithm algorithm = new PlanetAlgorithm();
        algorithm.Reset(planet.seed, planet);
        algorithm.GenerateTerrain();
        algorithm.GenerateVeins();
    }

    // Loads a planet's factory in stages; returns true when the last stage is done.
    public static bool LoadingPlanetFactoryMain(PlanetData planet)
    {
        planet.factoryLoading = true;
        if (currentFactingStage == 0)
        {
            if (planet.data == null)
                ModelingPlanetMain(planet);
            GameMain.data.GetOrCreateFactory(planet);
            currentFactingStage = 1;
            planet.factingCompletedStage = 1;
            return false;
        }
        // Two calls finish the load in this stub; the game's loader runs through more stages.
        currentFactingStage = 0;
        planet.factoryLoading = false;
        planet.factoryLoaded = true;
        return true;
    }
}
