// Stand-in for the game's planet factory and its systems (PlanetFactory, FactorySystem and its
// components, PowerSystem, DysonSphere, LabMatrixEffect, VertaBuffer) in Assembly-CSharp.
// Not the real game code: written from what 002_JalsaTec/src calls, with plain bodies.
using System;
using System.IO;
using UnityEngine;

public struct EntityData
{
    public int id;
    public short protoId;
    public short modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public int assemblerId;
    public int labId;
    public int minerId;
    public int inserterId;
    public int powerConId;
    public int stationId;
    public int beltId;
    public int combatStatId;
}

public struct PrebuildData
{
    public int id;
    public short protoId;
    public Vector3 pos;
}

public struct VegeData
{
    public int id;
    public short protoId;
    public Vector3 pos;
}

public struct SignData
{
    public uint signType;
    public uint iconType;
    public uint iconId0;
    public uint count0;
}

// Spatial hash of the static objects on a planet: object ids per cell.
public class PlanetHashSystem
{
    public int[] bucketOffsets = new int[0];
    public int[] hashPool = new int[0];
}

public partial class PlanetFactory
{
    public GameData gameData;
    public PlanetData planet;
    public int index;
    public EntityData[] entityPool = new EntityData[16];
    public int entityCursor = 1;
    public SignData[] entitySignPool = new SignData[16];
    public PrebuildData[] prebuildPool = new PrebuildData[16];
    public int prebuildCursor = 1;
    public VegeData[] vegePool = new VegeData[16];
    public int vegeCursor = 1;
    public VeinData[] veinPool = new VeinData[16];
    public int veinCursor = 1;
    public VeinGroup[] veinGroups = new VeinGroup[0];
    public PlanetHashSystem hashSystemStatic;
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;
    public CargoTraffic cargoTraffic;
    public PlanetTransport transport;

    // Takes the planet's raw veins as the factory's own and builds its systems.
    public void Init(GameData _gameData, PlanetData _planet, int _index)
    {
        gameData = _gameData;
        planet = _planet;
        index = _index;
        hashSystemStatic = new PlanetHashSystem();
        factorySystem = new FactorySystem(this);
        powerSystem = new PowerSystem(this);
        cargoTraffic = new CargoTraffic(this);
        transport = new PlanetTransport(this);
        if (planet.data != null)
        {
            veinPool = (VeinData[])planet.data.veinPool.Clone();
            veinCursor = planet.data.veinCursor;
            planet.SummarizeVeinGroups();
            veinGroups = (VeinGroup[])planet.veinGroups.Clone();
        }
    }

    public void SetVeinCapacity(int newCapacity)
    {
        Array.Resize(ref veinPool, newCapacity);
    }

    public int AddVeinData(VeinData vein)
    {
        if (veinCursor >= veinPool.Length)
            SetVeinCapacity(veinPool.Length * 2);
        vein.id = veinCursor;
        veinPool[veinCursor] = vein;
        return veinCursor++;
    }

    // Recounts one vein group from the live veins that belong to it.
    public void RecalculateVeinGroup(int groupIndex)
    {
        if (groupIndex <= 0 || groupIndex >= veinGroups.Length)
            return;
        veinGroups[groupIndex].count = 0;
        veinGroups[groupIndex].amount = 0L;
        for (int i = 1; i < veinCursor; i++)
        {
            if (veinPool[i].id == i && veinPool[i].groupIndex == groupIndex)
            {
                veinGroups[groupIndex].count++;
                veinGroups[groupIndex].amount += veinPool[i].amount;
            }
        }
    }

    // Turns an existing entity into another building of the same kind: its proto changes and the
    // components take the new building's parameters.
    public void UpgradeEntityWithComponents(int entityId, ItemProto newProto)
    {
        entityPool[entityId].protoId = (short)newProto.ID;
        entityPool[entityId].modelIndex = (short)newProto.ModelIndex;
        PrefabDesc desc = newProto.prefabDesc;
        int assembler = entityPool[entityId].assemblerId;
        if (assembler > 0 && desc != null)
            factorySystem.assemblerPool[assembler].speed = desc.assemblerSpeed;
        int miner = entityPool[entityId].minerId;
        if (miner > 0 && desc != null)
            factorySystem.minerPool[miner].period = desc.minerPeriod;
        int consumer = entityPool[entityId].powerConId;
        if (consumer > 0 && desc != null)
        {
            powerSystem.consumerPool[consumer].workEnergyPerTick = desc.workEnergyPerTick;
            powerSystem.consumerPool[consumer].idleEnergyPerTick = desc.idleEnergyPerTick;
        }
    }

    // Inserts `count` items into the entity's building; returns how many it took.
    public int InsertInto(int entityId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        remainInc = itemInc;
        int lab = entityPool[entityId].labId;
        if (lab > 0)
        {
            int index = Array.IndexOf(LabComponent.matrixIds, itemId);
            if (index < 0 || factorySystem.labPool[lab].matrixServed == null)
                return 0;
            factorySystem.labPool[lab].matrixServed[index] += itemCount;
            remainInc = 0;
            return itemCount;
        }
        int assembler = entityPool[entityId].assemblerId;
        if (assembler > 0)
        {
            int[] needs = factorySystem.assemblerPool[assembler].needs;
            int index = needs == null ? -1 : Array.IndexOf(needs, itemId);
            if (index < 0)
                return 0;
            factorySystem.assemblerPool[assembler].served[index] += itemCount;
            remainInc = 0;
            return itemCount;
        }
        return 0;
    }

    // The same for a cargo id packed as a uint (item id in the low 16 bits).
    public int InsertInto(uint entityId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        return InsertInto((int)entityId, offset, itemId, itemCount, itemInc, out remainInc);
    }

    public void GameTick(long time)
    {
        factorySystem.GameTick(time);
        cargoTraffic.GameTick(time);
        transport.GameTick(time);
    }

    public void Export(BinaryWriter w)
    {
        w.Write(0);
        w.Write(entityCursor);
        for (int i = 1; i < entityCursor; i++)
        {
            w.Write(entityPool[i].id);
            w.Write(entityPool[i].protoId);
            w.Write(entityPool[i].assemblerId);
            w.Write(entityPool[i].labId);
            w.Write(entityPool[i].minerId);
            w.Write(entityPool[i].powerConId);
        }
        w.Write(veinCursor);
        for (int i = 1; i < veinCursor; i++)
        {
            w.Write(veinPool[i].id);
            w.Write((byte)veinPool[i].type);
            w.Write(veinPool[i].groupIndex);
            w.Write(veinPool[i].modelIndex);
            w.Write(veinPool[i].amount);
            w.Write(veinPool[i].productId);
            w.Write(veinPool[i].pos.x);
            w.Write(veinPool[i].pos.y);
            w.Write(veinPool[i].pos.z);
            w.Write(veinPool[i].minerCount);
        }
        factorySystem.Export(w);
        powerSystem.Export(w);
    }

    public void Import(int _index, GameData _gameData, BinaryReader r)
    {
        index = _index;
        gameData = _gameData;
        r.ReadInt32();
        entityCursor = r.ReadInt32();
        entityPool = new EntityData[Math.Max(16, entityCursor)];
        entitySignPool = new SignData[entityPool.Length];
        for (int i = 1; i < entityCursor; i++)
        {
            entityPool[i].id = r.ReadInt32();
            entityPool[i].protoId = r.ReadInt16();
            entityPool[i].assemblerId = r.ReadInt32();
            entityPool[i].labId = r.ReadInt32();
            entityPool[i].minerId = r.ReadInt32();
            entityPool[i].powerConId = r.ReadInt32();
        }
        veinCursor = r.ReadInt32();
        veinPool = new VeinData[Math.Max(16, veinCursor)];
        for (int i = 1; i < veinCursor; i++)
        {
            veinPool[i].id = r.ReadInt32();
            veinPool[i].type = (EVeinType)r.ReadByte();
            veinPool[i].groupIndex = r.ReadInt16();
            veinPool[i].modelIndex = r.ReadInt16();
            veinPool[i].amount = r.ReadInt32();
            veinPool[i].productId = r.ReadInt32();
            veinPool[i].pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            veinPool[i].minerCount = r.ReadInt32();
        }
        hashSystemStatic = new PlanetHashSystem();
        factorySystem = new FactorySystem(this);
        factorySystem.Import(r);
        powerSystem = new PowerSystem(this);
        powerSystem.Import(r);
        cargoTraffic = new CargoTraffic(this);
        transport = new PlanetTransport(this);
    }
}

public partial class FactorySystem
{
    public PlanetFactory factory;
    public PlanetData planet;
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[8];
    public int assemblerCursor = 1;
    public LabComponent[] labPool = new LabComponent[8];
    public int labCursor = 1;
    public MinerComponent[] minerPool = new MinerComponent[8];
    public int minerCursor = 1;
    public InserterComponent[] inserterPool = new InserterComponent[8];
    public int inserterCursor = 1;

    public FactorySystem(PlanetFactory _factory)
    {
        factory = _factory;
        planet = _factory.planet;
    }

    public void GameTick(long time)
    {
        for (int i = 1; i < assemblerCursor; i++)
        {
            if (assemblerPool[i].id == i)
                assemblerPool[i].InternalUpdate(1f, null, null);
        }
        for (int i = 1; i < labCursor; i++)
        {
            if (labPool[i].id == i && !labPool[i].researchMode)
                labPool[i].InternalUpdateAssemble(1f, null, null);
        }
        for (int i = 1; i < minerCursor; i++)
        {
            if (minerPool[i].id == i)
                minerPool[i].InternalUpdate(factory.veinPool, 1f);
        }
        GameTickLabResearchMode(time);
    }

    // Research labs work on the current tech: each lab consumes its matrices and adds hashes.
    public void GameTickLabResearchMode(long time)
    {
        GameHistoryData history = factory.gameData == null ? null : factory.gameData.history;
        if (history == null)
            return;
        int techId = history.currentTech;
        TechProto tech = LDB.techs.Select(techId);
        if (tech == null)
            return;
        TechState state = history.TechState(techId);
        for (int i = 1; i < labCursor; i++)
        {
            if (labPool[i].id != i || !labPool[i].researchMode)
                continue;
            labPool[i].techId = techId;
            state.hashUploaded += labPool[i].InternalUpdateResearch(1f, 1f, state.hashNeeded - state.hashUploaded);
        }
        history.techStates[techId] = state;
        if (state.hashUploaded >= state.hashNeeded)
            history.UnlockTechUnlimited(techId, true);
    }

    public void Export(BinaryWriter w)
    {
        w.Write(assemblerCursor);
        for (int i = 1; i < assemblerCursor; i++)
            assemblerPool[i].Export(w);
        w.Write(labCursor);
        for (int i = 1; i < labCursor; i++)
            labPool[i].Export(w);
        w.Write(minerCursor);
        for (int i = 1; i < minerCursor; i++)
        {
            w.Write(minerPool[i].id);
            w.Write(minerPool[i].entityId);
            w.Write(minerPool[i].period);
            w.Write(minerPool[i].veinCount);
            for (int k = 0; k < minerPool[i].veinCount; k++)
                w.Write(minerPool[i].veins[k]);
        }
    }

    public void Import(BinaryReader r)
    {
        assemblerCursor = r.ReadInt32();
        assemblerPool = new AssemblerComponent[Math.Max(8, assemblerCursor)];
        for (int i = 1; i < assemblerCursor; i++)
            assemblerPool[i].Import(r);
        labCursor = r.ReadInt32();
        labPool = new LabComponent[Math.Max(8, labCursor)];
        for (int i = 1; i < labCursor; i++)
            labPool[i].Import(r);
        minerCursor = r.ReadInt32();
        minerPool = new MinerComponent[Math.Max(8, minerCursor)];
        for (int i = 1; i < minerCursor; i++)
        {
            minerPool[i].id = r.ReadInt32();
            minerPool[i].entityId = r.ReadInt32();
            minerPool[i].period = r.ReadInt32();
            minerPool[i].veinCount = r.ReadInt32();
            minerPool[i].veins = new int[minerPool[i].veinCount];
            for (int k = 0; k < minerPool[i].veinCount; k++)
                minerPool[i].veins[k] = r.ReadInt32();
        }
    }
}

public struct AssemblerComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public bool replicating;
    public bool outputing;
    public int speed;
    public int time;
    public int extraTime;
    public int extraSpeed;
    public int speedOverride;
    public int extraPowerRatio;
    public bool productive;
    public bool forceAccMode;
    public bool incUsed;
    public int cycleCount;
    public int extraCycleCount;
    public int recipeId;
    public ERecipeType recipeType;
    public int timeSpend;
    public int extraTimeSpend;
    public int[] requires;
    public int[] requireCounts;
    public int[] served;
    public int[] incServed;
    public int[] needs;
    public int[] products;
    public int[] productCounts;
    public int[] produced;

    // Takes the recipe: its inputs and outputs size the served/produced buffers.
    public void SetRecipe(int recpId, SignData[] signPool)
    {
        replicating = false;
        time = 0;
        RecipeProto recipe = LDB.recipes.Select(recpId);
        if (recipe == null)
        {
            recipeId = 0;
            requires = requireCounts = served = incServed = needs = products = productCounts = produced = null;
            return;
        }
        recipeId = recipe.ID;
        recipeType = recipe.Type;
        SetTimeSpend(recipe);
        requires = recipe.Items;
        requireCounts = recipe.ItemCounts;
        served = new int[requires.Length];
        incServed = new int[requires.Length];
        needs = new int[requires.Length];
        products = recipe.Results;
        productCounts = recipe.ResultCounts;
        produced = new int[products.Length];
        signPool[entityId].iconType = 2;
        signPool[entityId].iconId0 = (uint)recipeId;
    }

    // One tick of work: with all inputs served the cycle runs; a finished cycle adds products.
    // Returns 1 while working, 0 when idle.
    public uint InternalUpdate(float power, int[] productRegister, int[] consumeRegister)
    {
        if (recipeId == 0 || power < 0.1f)
            return 0U;
        if (!replicating)
        {
            for (int i = 0; i < requires.Length; i++)
            {
                if (served[i] < requireCounts[i])
                {
                    needs[i] = requires[i];
                    return 0U;
                }
            }
            for (int i = 0; i < requires.Length; i++)
            {
                served[i] -= requireCounts[i];
                if (consumeRegister != null)
                    consumeRegister[requires[i]] += requireCounts[i];
            }
            replicating = true;
        }
        time += (int)(power * speed);
        if (time >= timeSpend)
        {
            for (int i = 0; i < products.Length; i++)
            {
                produced[i] += productCounts[i];
                if (productRegister != null)
                    productRegister[products[i]] += productCounts[i];
            }
            time -= timeSpend;
            replicating = false;
        }
        return 1U;
    }

    public void Export(BinaryWriter w)
    {
        w.Write(6);
        w.Write(id);
        w.Write(entityId);
        w.Write(pcId);
        w.Write(replicating);
        w.Write(speed);
        w.Write(time);
        w.Write(extraTime);
        w.Write(extraSpeed);
        w.Write(speedOverride);
        w.Write(extraPowerRatio);
        w.Write(forceAccMode);
        w.Write(incUsed);
        w.Write(cycleCount);
        w.Write(extraCycleCount);
        w.Write((short)recipeId);
        w.Write((byte)recipeType);
        WriteShorts(w, requires);
        WriteInts(w, served);
        WriteInts(w, incServed);
        WriteShorts(w, productCounts);
        WriteShorts(w, products);
        WriteInts(w, produced);
    }

    // Reads the layout Export writes; versions 1-5 carry the older extra fields.
    public void Import(BinaryReader r)
    {
        int version = r.ReadInt32();
        id = r.ReadInt32();
        entityId = r.ReadInt32();
        pcId = r.ReadInt32();
        replicating = r.ReadBoolean();
        if (version < 6)
            outputing = r.ReadBoolean();
        speed = r.ReadInt32();
        time = r.ReadInt32();
        if (version >= 2)
        {
            extraTime = r.ReadInt32();
            extraSpeed = r.ReadInt32();
            speedOverride = r.ReadInt32();
            extraPowerRatio = r.ReadInt32();
            if (version < 6)
                productive = r.ReadBoolean();
            if (version >= 3)
                forceAccMode = r.ReadBoolean();
            if (version >= 4)
                incUsed = r.ReadBoolean();
        }
        if (version >= 5)
        {
            cycleCount = r.ReadInt32();
            extraCycleCount = r.ReadInt32();
        }
        recipeId = r.ReadInt16();
        recipeType = (ERecipeType)r.ReadByte();
        if (version < 6)
        {
            r.ReadInt32();
            if (version >= 2)
                r.ReadInt32();
        }
        requires = ReadShorts(r);
        if (version < 6)
            ReadShorts(r);
        served = ReadInts(r);
        incServed = version >= 2 ? ReadInts(r) : new int[served.Length];
        productCounts = ReadShorts(r);
        products = ReadShorts(r);
        if (version < 6)
            ReadShorts(r);
        produced = ReadInts(r);
        RecipeProto recipe = LDB.recipes.Select(recipeId);
        if (recipe == null)
        {
            recipeId = 0;
            return;
        }
        requires = recipe.Items;
        requireCounts = recipe.ItemCounts;
        needs = new int[requires.Length];
        SetTimeSpend(recipe);
    }

    // The cycle times come from the recipe's execution data when it has one.
    private void SetTimeSpend(RecipeProto recipe)
    {
        RecipeExecuteData data;
        if (RecipeProto.recipeExecuteData.TryGetValue(recipe.ID, out data))
        {
            timeSpend = data.timeSpend;
            extraTimeSpend = data.extraTimeSpend;
            return;
        }
        timeSpend = recipe.TimeSpend * 10000;
        extraTimeSpend = recipe.TimeSpend * 100000;
    }

    private static void WriteShorts(BinaryWriter w, int[] values)
    {
        values = values ?? new int[0];
        w.Write((byte)values.Length);
        foreach (int v in values)
            w.Write((short)v);
    }

    private static void WriteInts(BinaryWriter w, int[] values)
    {
        values = values ?? new int[0];
        w.Write((byte)values.Length);
        foreach (int v in values)
            w.Write(v);
    }

    private static int[] ReadShorts(BinaryReader r)
    {
        int[] values = new int[r.ReadByte()];
        for (int i = 0; i < values.Length; i++)
            values[i] = r.ReadInt16();
        return values;
    }

    private static int[] ReadInts(BinaryReader r)
    {
        int[] values = new int[r.ReadByte()];
        for (int i = 0; i < values.Length; i++)
            values[i] = r.ReadInt32();
        return values;
    }
}

public struct LabComponent
{
    public static int[] matrixIds = new int[] { 6001, 6002, 6003, 6004, 6005, 6006 };
    public static int[] matrixPoints = new int[6];
    public static int[] matrixShaderStates = new int[7];

    public int id;
    public int entityId;
    public bool matrixMode;
    public bool researchMode;
    public int techId;
    public int recipeId;
    public int timeSpend;
    public int time;
    public bool replicating;
    public int[] requires;
    public int[] requireCounts;
    public int[] served;
    public int[] matrixServed;
    public int[] matrixIncServed;
    public int[] needs;
    public int[] products;
    public int[] productCounts;
    public int[] produced;

    // Switches the lab between matrix production (with a recipe) and research; neither without
    // a recipe.
    public void SetFunction(bool _researchMode, int _recpId, int _techId, SignData[] signPool)
    {
        researchMode = _researchMode;
        matrixMode = false;
        recipeId = 0;
        techId = _techId;
        time = 0;
        replicating = false;
        if (researchMode)
        {
            matrixServed = new int[matrixIds.Length];
            matrixIncServed = new int[matrixIds.Length];
            needs = new int[matrixIds.Length];
            return;
        }
        RecipeProto recipe = LDB.recipes.Select(_recpId);
        if (recipe == null)
            return;
        matrixMode = true;
        recipeId = recipe.ID;
        timeSpend = recipe.TimeSpend * 10000;
        requires = recipe.Items;
        requireCounts = recipe.ItemCounts;
        served = new int[requires.Length];
        needs = new int[requires.Length];
        products = recipe.Results;
        productCounts = recipe.ResultCounts;
        produced = new int[products.Length];
        signPool[entityId].iconId0 = (uint)recipeId;
    }

    // Matrix production: like an assembler, inputs served -> cycle -> products.
    public uint InternalUpdateAssemble(float power, int[] productRegister, int[] consumeRegister)
    {
        if (recipeId == 0 || power < 0.1f)
            return 0U;
        if (!replicating)
        {
            for (int i = 0; i < requires.Length; i++)
            {
                if (served[i] < requireCounts[i])
                    return 0U;
            }
            for (int i = 0; i < requires.Length; i++)
                served[i] -= requireCounts[i];
            replicating = true;
        }
        time += (int)(power * 10000f);
        if (time >= timeSpend)
        {
            for (int i = 0; i < products.Length; i++)
            {
                produced[i] += productCounts[i];
                if (productRegister != null)
                    productRegister[products[i]] += productCounts[i];
            }
            time -= timeSpend;
            replicating = false;
        }
        return 1U;
    }

    // Research: while every matrix the tech needs is served, one hash is uploaded per tick and
    // the matrices' points are consumed. Returns the hashes uploaded (at most hashLeft).
    public int InternalUpdateResearch(float power, float speed, long hashLeft)
    {
        TechProto tech = LDB.techs.Select(techId);
        if (tech == null || tech.Items == null || hashLeft <= 0 || power < 0.1f)
            return 0;
        for (int i = 0; i < tech.Items.Length; i++)
        {
            int index = Array.IndexOf(matrixIds, tech.Items[i]);
            if (index < 0 || matrixServed[index] < tech.ItemPoints[i])
                return 0;
        }
        for (int i = 0; i < tech.Items.Length; i++)
            matrixServed[Array.IndexOf(matrixIds, tech.Items[i])] -= tech.ItemPoints[i];
        return 1;
    }

    public void Export(BinaryWriter w)
    {
        w.Write(id);
        w.Write(entityId);
        w.Write(researchMode);
        w.Write(techId);
        w.Write(recipeId);
        w.Write(time);
        int[] buffer = matrixServed ?? new int[0];
        w.Write(buffer.Length);
        foreach (int v in buffer)
            w.Write(v);
    }

    public void Import(BinaryReader r)
    {
        id = r.ReadInt32();
        entityId = r.ReadInt32();
        researchMode = r.ReadBoolean();
        matrixMode = !researchMode;
        techId = r.ReadInt32();
        recipeId = r.ReadInt32();
        time = r.ReadInt32();
        matrixServed = new int[r.ReadInt32()];
        for (int i = 0; i < matrixServed.Length; i++)
            matrixServed[i] = r.ReadInt32();
        matrixIncServed = new int[matrixServed.Length];
        needs = new int[matrixServed.Length];
    }
}

public partial struct MinerComponent
{
    public int id;
    public int entityId;
    public int period;
    public int time;
    public int[] veins;
    public int veinCount;
    public long totalVeinAmount;
    public int minimumVeinAmount;

    public long GetTotalVeinAmount(VeinData[] veinPool)
    {
        totalVeinAmount = 0L;
        for (int i = 0; i < veinCount; i++)
            totalVeinAmount += veinPool[veins[i]].amount;
        return totalVeinAmount;
    }

    public int GetMinimumVeinAmount(PlanetFactory factory, VeinData[] veinPool)
    {
        minimumVeinAmount = int.MaxValue;
        for (int i = 0; i < veinCount; i++)
            minimumVeinAmount = Math.Min(minimumVeinAmount, veinPool[veins[i]].amount);
        if (veinCount == 0)
            minimumVeinAmount = 0;
        return minimumVeinAmount;
    }
}

public struct InserterComponent
{
    public int id;
    public int entityId;
    public int stt;
    public int grade;
    public int stackSize;
}

public struct PowerConsumerComponent
{
    public int id;
    public int entityId;
    public long workEnergyPerTick;
    public long idleEnergyPerTick;
}

public class PowerSystem
{
    public PlanetFactory factory;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[8];
    public int consumerCursor = 1;

    public PowerSystem(PlanetFactory _factory)
    {
        factory = _factory;
    }

    public void Export(BinaryWriter w)
    {
        w.Write(consumerCursor);
        for (int i = 1; i < consumerCursor; i++)
        {
            w.Write(consumerPool[i].id);
            w.Write(consumerPool[i].entityId);
            w.Write(consumerPool[i].workEnergyPerTick);
            w.Write(consumerPool[i].idleEnergyPerTick);
        }
    }

    public void Import(BinaryReader r)
    {
        consumerCursor = r.ReadInt32();
        consumerPool = new PowerConsumerComponent[Math.Max(8, consumerCursor)];
        for (int i = 1; i < consumerCursor; i++)
        {
            consumerPool[i].id = r.ReadInt32();
            consumerPool[i].entityId = r.ReadInt32();
            consumerPool[i].workEnergyPerTick = r.ReadInt64();
            consumerPool[i].idleEnergyPerTick = r.ReadInt64();
        }
    }
}

public class DysonSphere
{
    public StarData starData;
    public GameData gameData;
    public long energyGenPerSail;
    public long energyGenPerShell;

    // Sets up the sphere of a star: the generation rates of sails, shells and nodes.
    public void Init(GameData _gameData, StarData _starData)
    {
        gameData = _gameData;
        starData = _starData;
        energyGenPerSail = Configs.freeMode.solarSailEnergyPerTick;
        energyGenPerShell = energyGenPerSail * 10L;
    }
}

public class LabMatrixEffect : MonoBehaviour
{
    public Transform techGroup;
    public Transform[] techCubes = new Transform[0];
    private bool[] techMatUse = new bool[6];
    public TechProto currentTech;

    // Shows one cube per matrix the current research uses.
    public void Update()
    {
        Array.Clear(techMatUse, 0, techMatUse.Length);
        if (currentTech != null && currentTech.Items != null)
        {
            foreach (int item in currentTech.Items)
            {
                int index = Array.IndexOf(LabComponent.matrixIds, item);
                if (index >= 0 && index < techMatUse.Length)
                    techMatUse[index] = true;
            }
        }
        for (int i = 0; i < techCubes.Length && i < techMatUse.Length; i++)
        {
            if (techCubes[i] != null)
                techCubes[i].gameObject.SetActive(techMatUse[i]);
        }
    }
}

public class VertaBuffer
{
    public int vertexCount;
    public int vertexSize;
    public int frameCount;
    public int vertexType;
    public int dataLength;
    public float[] data = new float[0];
    public ComputeBuffer cbuffer;

    // Sizes the buffer for `frames` frames of `vertices` vertices of the given type; each type
    // step adds three floats per vertex (position, then normal, then tangent).
    public void Expand(int type, int vertices, int frames)
    {
        vertexType = type;
        vertexCount = vertices;
        vertexSize = type * 3;
        frameCount = frames;
        dataLength = vertexCount * vertexSize * frameCount;
        Array.Resize(ref data, dataLength);
    }

    public void SetBufferData()
    {
        if (cbuffer != null)
            cbuffer.SetData(data);
    }
}
