// Stand-in for the game's top-level state and services (GameMain, GameData, GameDesc, DSPGame,
// UniverseGen, Configs, Localization, statistics, milestones) in Assembly-CSharp.
// Not the real game code: written from what 002_JalsaTec/src calls, with plain bodies.
using System;
using System.Collections.Generic;

public class GameMain
{
    public static GameMain instance;
    public static GameData data;
    public static bool isRunning;
    public static bool sandboxToolsEnabled;
    public static IconSet iconSet;

    public long timei;

    public static GameHistoryData history
    {
        get { return data == null ? null : data.history; }
    }

    public static Player mainPlayer
    {
        get { return data == null ? null : data.mainPlayer; }
    }

    public static GalaxyData galaxy
    {
        get { return data == null ? null : data.galaxy; }
    }

    // Advances the game by one tick.
    public void FixedUpdate()
    {
        if (!isRunning || data == null)
            return;
        timei++;
        data.GameTick(timei);
    }
}

public class IconSet
{
    public uint[] itemIconIndex = new uint[12000];
    public uint[] recipeIconIndex = new uint[12000];
}

public class IconToolNew
{
    public class IconDesc
    {
        public UnityEngine.Color faceColor;
        public UnityEngine.Color sideColor;
        public UnityEngine.Color faceEmission;
        public UnityEngine.Color sideEmission;
    }
}

public class GameDesc
{
    public int galaxySeed;
    public int starCount = 64;
    public bool isFastStartMode;
    public bool isInfiniteResource;
}

public partial class GameData
{
    public GameDesc gameDesc;
    public GameHistoryData history;
    public GalaxyData galaxy;
    public Player mainPlayer;
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
    public PlanetData localPlanet;
    public GameStatData statistics;
    public SpaceSector spaceSector;

    public PlanetFactory localLoadedPlanetFactory
    {
        get { return localPlanet == null ? null : localPlanet.factory; }
    }

    // Builds a fresh game from the description: the galaxy, the history and the player.
    public void NewGame(GameDesc _gameDesc)
    {
        gameDesc = _gameDesc;
        history = new GameHistoryData();
        history.gameData = this;
        statistics = new GameStatData();
        spaceSector = new SpaceSector();
        galaxy = UniverseGen.CreateGalaxy(gameDesc);
        factories = new PlanetFactory[galaxy.starCount * 8 + 8];
        factoryCount = 0;
        mainPlayer = Player.Create(this);
        SetForNewGame();
    }

    public void SetForNewGame()
    {
        history.SetForNewGame();
        PlanetData birth = galaxy.PlanetById(galaxy.birthPlanetId);
        localPlanet = birth;
        if (birth != null)
        {
            bool loaded = false;
            while (!loaded)
                loaded = PlanetModelingManager.LoadingPlanetFactoryMain(birth);
        }
    }

    public PlanetFactory GetOrCreateFactory(PlanetData planet)
    {
        if (planet.factory != null)
            return planet.factory;
        PlanetFactory factory = new PlanetFactory();
        factory.Init(this, planet, factoryCount);
        if (factoryCount >= factories.Length)
            Array.Resize(ref factories, factories.Length * 2 + 1);
        factories[factoryCount++] = factory;
        planet.factory = factory;
        return factory;
    }

    public void GameTick(long time)
    {
        for (int i = 0; i < factoryCount; i++)
        {
            if (factories[i] != null)
                factories[i].GameTick(time);
        }
        if (mainPlayer != null)
            mainPlayer.GameTick(time);
    }
}

public class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[0];

    public event Action<int> onItemProduced;

    // Records `count` of `itemId` produced by factory `factoryIndex` in every time level.
    public void AddProduct(int factoryIndex, int itemId, int count)
    {
        if (factoryIndex >= factoryStatPool.Length)
            Array.Resize(ref factoryStatPool, factoryIndex + 1);
        if (factoryStatPool[factoryIndex] == null)
            factoryStatPool[factoryIndex] = new FactoryProductionStat();
        factoryStatPool[factoryIndex].AddProduct(itemId, count);
        if (onItemProduced != null)
            onItemProduced(itemId);
    }
}

public class FactoryProductionStat
{
    public int[] productIndices = new int[12000];
    public ProductStat[] productPool = new ProductStat[1];
    public int productCursor = 1;

    public void AddProduct(int itemId, int count)
    {
        int index = productIndices[itemId];
        if (index == 0)
        {
            index = productCursor++;
            if (index >= productPool.Length)
                Array.Resize(ref productPool, productPool.Length * 2);
            productPool[index] = new ProductStat { itemId = itemId };
            productIndices[itemId] = index;
        }
        for (int level = 0; level < productPool[index].total.Length; level++)
            productPool[index].total[level] += count;
    }
}

public class ProductStat
{
    public int itemId;
    public long[] total = new long[7];
}

public class SpaceSector
{
    public SkillSystem skillSystem = new SkillSystem();
}

public class SkillSystem
{
    public DataPool<CombatStat> combatStats = new DataPool<CombatStat>();
}

public class DataPool<T> where T : struct
{
    public T[] buffer = new T[8];
    public int cursor = 1;
}

public struct CombatStat
{
    public int id;
    public int hp;
    public int hpMax;
}

public class MilestoneData
{
    public int protoId;
    public bool unlocked;
}

// The milestone condition "first production of an item": the event fires once the item is made.
public class MST_ItemFirstProduction
{
    private int itemId;
    private GameData gameData;
    private MilestoneData milestone;

    public MST_ItemFirstProduction(GameData _gameData, MilestoneData _milestone, long[] parameters)
    {
        gameData = _gameData;
        milestone = _milestone;
        itemId = (int)parameters[0];
    }

    public void OnRegEvent()
    {
        gameData.statistics.production.onItemProduced += OnItemProduced;
    }

    private void OnItemProduced(int id)
    {
        if (id == itemId)
            milestone.unlocked = true;
    }
}

public static class DSPGame
{
    public static GameDesc GameDesc;
    public static bool IsMenuDemo;
    public static int LoadDemoIndex;
    public static bool SkipPrologue;

    public static void StartGame(GameDesc gameDesc)
    {
        SkipPrologue = false;
        Start(gameDesc);
    }

    public static void StartGameSkipPrologue(GameDesc gameDesc)
    {
        SkipPrologue = true;
        Start(gameDesc);
    }

    private static void Start(GameDesc gameDesc)
    {
        GameDesc = gameDesc;
        IsMenuDemo = false;
        LoadDemoIndex = 0;
        PlanetModelingManager.PrepareWorks();
        GameMain.data = new GameData();
        GameMain.data.NewGame(gameDesc);
        GameMain.instance = new GameMain();
        GameMain.isRunning = true;
    }
}

public static class UniverseGen
{
    // Builds the galaxy the description names: stars with their planets, seeded by galaxySeed.
    public static GalaxyData CreateGalaxy(GameDesc gameDesc)
    {
        DotNet35Random random = new DotNet35Random(gameDesc.galaxySeed);
        GalaxyData galaxy = new GalaxyData();
        galaxy.seed = gameDesc.galaxySeed;
        galaxy.starCount = gameDesc.starCount;
        galaxy.stars = new StarData[gameDesc.starCount];
        int planetId = 0;
        for (int i = 0; i < galaxy.starCount; i++)
        {
            StarData star = new StarData();
            star.galaxy = galaxy;
            star.id = i + 1;
            star.index = i;
            star.seed = random.Next();
            star.name = "Star " + star.id;
            star.type = i == 0 ? EStarType.MainSeqStar : (EStarType)random.Next(0, 5);
            int count = i == 0 ? 4 : random.Next(1, 6);
            star.planets = new PlanetData[count];
            star.planetCount = count;
            for (int k = 0; k < count; k++)
            {
                PlanetData planet = new PlanetData();
                planet.galaxy = galaxy;
                planet.star = star;
                planet.index = k;
                planet.id = star.id * 100 + k + 1;
                planet.seed = random.Next();
                planet.name = star.name + " " + (k + 1);
                planet.orbitRadius = 0.4f * (k + 1);
                planet.radius = 200f;
                planet.type = i == 0 && k == 0 ? EPlanetType.Ocean : (EPlanetType)random.Next(1, 7);
                planet.theme = planet.type == EPlanetType.Gas ? 2 : 1;
                star.planets[k] = planet;
                planetId++;
            }
            galaxy.stars[i] = star;
        }
        galaxy.birthStarId = galaxy.stars[0].id;
        galaxy.birthPlanetId = galaxy.stars[0].planets[0].id;
        return galaxy;
    }
}

public class ModeConfig
{
    public float solarSailLife = 5400f;
    public long solarSailEnergyPerTick = 36000L;
}

public class BuiltinConfig
{
    public UnityEngine.Material[] beltMat = new UnityEngine.Material[0];
    public UnityEngine.Mesh[] beltMesh = new UnityEngine.Mesh[0];
    public UnityEngine.Material[] pathMat = new UnityEngine.Material[0];
    public UnityEngine.Mesh[] pathMesh = new UnityEngine.Mesh[0];
}

public static class Configs
{
    public static ModeConfig freeMode = new ModeConfig();
    public static BuiltinConfig builtin = new BuiltinConfig();
}

public static class Localization
{
    public static int CurrentLanguageLCID = 1033;
    // The string tables: key -> translation, per language LCID.
    public static Dictionary<int, Dictionary<string, string>> tables = new Dictionary<int, Dictionary<string, string>>();

    public static string Translate(string key)
    {
        Dictionary<string, string> table;
        string value;
        if (key != null && tables.TryGetValue(CurrentLanguageLCID, out table) && table.TryGetValue(key, out value))
            return value;
        return key;
    }

    public static void SetString(int lcid, string key, string value)
    {
        Dictionary<string, string> table;
        if (!tables.TryGetValue(lcid, out table))
            tables[lcid] = table = new Dictionary<string, string>();
        table[key] = value;
    }

    public static void SwitchLanguage(int lcid)
    {
        CurrentLanguageLCID = lcid;
    }
}

public static class VFPreload
{
    public static event Action onLoadWorkEnded;

    public static void InvokeOnLoadWorkEnded()
    {
        if (onLoadWorkEnded != null)
            onLoadWorkEnded();
    }
}

// The .NET Framework 3.5 System.Random algorithm (Knuth's subtractive generator), kept so a
// seed gives the same sequence on every runtime.
public class DotNet35Random
{
    private const int MBIG = int.MaxValue;
    private const int MSEED = 161803398;
    private int inext;
    private int inextp;
    private readonly int[] SeedArray = new int[56];

    public DotNet35Random(int Seed)
    {
        int subtraction = Seed == int.MinValue ? int.MaxValue : Math.Abs(Seed);
        int mj = MSEED - subtraction;
        SeedArray[55] = mj;
        int mk = 1;
        for (int i = 1; i < 55; i++)
        {
            int ii = 21 * i % 55;
            SeedArray[ii] = mk;
            mk = mj - mk;
            if (mk < 0)
                mk += MBIG;
            mj = SeedArray[ii];
        }
        for (int k = 1; k < 5; k++)
        {
            for (int i = 1; i < 56; i++)
            {
                SeedArray[i] -= SeedArray[1 + (i + 30) % 55];
                if (SeedArray[i] < 0)
                    SeedArray[i] += MBIG;
            }
        }
        inext = 0;
        inextp = 21;
    }

    protected double Sample()
    {
        if (++inext >= 56)
            inext = 1;
        if (++inextp >= 56)
            inextp = 1;
        int retVal = SeedArray[inext] - SeedArray[inextp];
        if (retVal < 0)
            retVal += MBIG;
        SeedArray[inext] = retVal;
        return retVal * (1.0 / MBIG);
    }

    public int Next()
    {
        return (int)(Sample() * int.MaxValue);
    }

    public int Next(int minValue, int maxValue)
    {
        return (int)(Sample() * (maxValue - minValue)) + minValue;
    }

    public double NextDouble()
    {
        return Sample();
    }
}
