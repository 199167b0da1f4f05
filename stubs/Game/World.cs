// Stand-in for the game's buildings on a planet, the click build tool's check of a vein collector,
// vein miners at work and Dyson spheres (part of GameData, PlanetFactory, BuildTool_Click,
// FactorySystem and MinerComponent) in Assembly-CSharp. Not the real game code: the plain work the
// plugin's patches expect of the game, with plain bodies.
using System;
using UnityEngine;

public partial class GameData
{
    public DysonSphere[] dysonSpheres;

    // The star's Dyson sphere, made and set up (Init) when first asked for.
    public DysonSphere CreateDysonSphere(int starIndex)
    {
        if (dysonSpheres == null || dysonSpheres.Length < galaxy.starCount)
            Array.Resize(ref dysonSpheres, galaxy.starCount);
        if (dysonSpheres[starIndex] == null)
        {
            dysonSpheres[starIndex] = new DysonSphere();
            dysonSpheres[starIndex].Init(this, galaxy.stars[starIndex]);
        }
        return dysonSpheres[starIndex];
    }
}

public partial class PlanetFactory
{
    // Adds a building of the item at pos; a miner takes the given veins. Returns the entity id.
    public int BuildEntity(int itemId, Vector3 pos, int[] minerVeins)
    {
        ItemProto item = LDB.items.Select(itemId);
        if (entityCursor >= entityPool.Length)
        {
            Array.Resize(ref entityPool, entityPool.Length * 2);
            Array.Resize(ref entitySignPool, entityPool.Length);
        }
        int id = entityCursor++;
        entityPool[id] = new EntityData { id = id, protoId = (short)itemId, modelIndex = (short)item.ModelIndex, pos = pos };
        PrefabDesc desc = item.prefabDesc;
        if (desc != null && desc.minerType != EMinerType.None)
        {
            entityPool[id].minerId = factorySystem.NewMinerComponent(id, minerVeins, desc.minerPeriod);
            foreach (int vein in minerVeins)
                veinPool[vein].minerCount++;
        }
        return id;
    }
}

public enum EBuildCondition
{
    Ok = 0,
    NeedResource = 1
}

// A building about to be placed: its prefab and, for a miner, the veins it would take.
public class BuildPreview
{
    public PrefabDesc desc;
    public int[] parameters = new int[0];
    public EBuildCondition condition;
}

public class BuildTool_Click
{
    public PlanetFactory factory;
    public BuildPreview[] buildPreviews = new BuildPreview[0];

    // The build check of each preview: an oil extractor stands only over oil, a vein miner only over
    // ores; a preview that fails gets NeedResource and the check fails.
    public bool CheckBuildConditions()
    {
        bool ok = true;
        foreach (BuildPreview preview in buildPreviews)
        {
            bool oilExtractor = preview.desc.minerType == EMinerType.Oil;
            preview.condition = preview.parameters.Length == 0 ? EBuildCondition.NeedResource : EBuildCondition.Ok;
            foreach (int vein in preview.parameters)
                if ((factory.veinPool[vein].type == EVeinType.Oil) != oilExtractor)
                    preview.condition = EBuildCondition.NeedResource;
            ok &= preview.condition == EBuildCondition.Ok;
        }
        return ok;
    }
}

public partial class FactorySystem
{
    public int NewMinerComponent(int entityId, int[] veins, int period)
    {
        if (minerCursor >= minerPool.Length)
            Array.Resize(ref minerPool, minerPool.Length * 2);
        int id = minerCursor++;
        minerPool[id] = new MinerComponent { id = id, entityId = entityId, veins = veins, veinCount = veins.Length, period = period };
        return id;
    }
}

public partial struct MinerComponent
{
    public int productId;
    public int productCount;

    // One tick: the work time grows by the power's share of 10000; each full period takes one unit
    // from the first of its veins that has any left.
    public void InternalUpdate(VeinData[] veinPool, float power)
    {
        if (veinCount == 0 || power < 0.1f)
            return;
        time += (int)(power * 10000f);
        if (time < period)
            return;
        time -= period;
        foreach (int vein in veins)
        {
            if (veinPool[vein].amount <= 0)
                continue;
            veinPool[vein].amount--;
            productId = veinPool[vein].productId;
            productCount++;
            return;
        }
    }
}
