// Stand-in for the game's prototype (catalog entry) classes in Assembly-CSharp.
// Not the real game code: written from what 002_JalsaTec/src calls, with plain bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The game's enum also has Exchange (6), PhotonStore (7) and Research (15); this stub leaves them
/// out, so those values have no name here.
/// </summary>
public enum ERecipeType
{
    None = 0,
    Smelt = 1,
    Chemical = 2,
    Refine = 3,
    Assemble = 4,
    Particle = 5,
    Fractionate = 8
}

public enum EItemType
{
    Unknown = 0,
    Resource = 1,
    Material = 2,
    Component = 3,
    Product = 4,
    Logistics = 5,
    Production = 6,
    Decoration = 7,
    Turret = 8,
    Defense = 9,
    DarkFog = 10,
    Matrix = 11
}

public enum EMinerType
{
    None = 0,
    Water = 1,
    Vein = 2,
    Oil = 3
}

public struct IDCNT
{
    public int id;
    public int count;

    public IDCNT(int id, int count)
    {
        this.id = id;
        this.count = count;
    }
}

public class Proto
{
    public int ID;
    public string Name;
    public string name;

    public virtual void RefreshTranslation()
    {
        name = Localization.Translate(Name);
    }
}

public class ItemProto : Proto
{
    public EItemType Type;
    public string MiningFrom;
    public string ProduceFrom;
    public int StackSize;
    public int Grade;
    public int[] Upgrades;
    public bool IsFluid;
    public bool CanBuild;
    public string IconPath;
    public string IconTag;
    public int ModelIndex;
    public int ModelCount;
    public int HpMax;
    public long HeatValue;
    public float ReactorInc;
    public int FuelType;
    public int AmmoType;
    public int BombType;
    public int CraftType;
    public int BuildIndex;
    public int BuildMode;
    public int GridIndex;
    public int PreTechOverride;
    public int[] DescFields;
    public string Description;
    public string description;

    public PrefabDesc prefabDesc;
    public TechProto preTech;
    public List<RecipeProto> recipes;
    public List<RecipeProto> makes;
    public List<IDCNT> rawMats;
    public RecipeProto maincraft;
    public int maincraftProductCount;
    public bool isRaw;

    private Sprite _iconSprite;

    public static int[] fuelNeeds = new int[64];

    public Sprite iconSprite
    {
        // This stub always gives null because nothing sets _iconSprite, unlike the game, whose
        // getter loads the sprite from IconPath on first use.
        get { return _iconSprite; }
    }

    public string produceFrom
    {
        get { return Localization.Translate(ProduceFrom); }
    }

    public override void RefreshTranslation()
    {
        name = Localization.Translate(Name);
        description = Localization.Translate(Description);
    }

    // Links the item to its model, its pre-tech and (when cleared) its recipe lists.
    public void Preload(int _index)
    {
        if (ModelIndex > 0 && LDB.models.Exist(ModelIndex))
            prefabDesc = LDB.models.Select(ModelIndex).prefabDesc;
        if (prefabDesc == null)
            prefabDesc = new PrefabDesc();
        if (PreTechOverride > 0)
            preTech = LDB.techs.Select(PreTechOverride);
        if (recipes == null)
            FindRecipes();
        if (rawMats == null)
        {
            rawMats = new List<IDCNT>();
            if (maincraft != null && maincraft.Items != null)
            {
                for (int i = 0; i < maincraft.Items.Length; i++)
                    rawMats.Add(new IDCNT(maincraft.Items[i], maincraft.ItemCounts[i]));
            }
        }
        RefreshTranslation();
    }

    public void FindRecipes()
    {
        recipes = new List<RecipeProto>();
        makes = new List<RecipeProto>();
        foreach (RecipeProto r in LDB.recipes.dataArray)
        {
            if (r.Results != null && r.Results.Contains(ID))
                recipes.Add(r);
            if (r.Items != null && r.Items.Contains(ID))
                makes.Add(r);
        }
        maincraft = recipes.FirstOrDefault();
        maincraftProductCount = 0;
        if (maincraft != null)
            maincraftProductCount = maincraft.ResultCounts[Array.IndexOf(maincraft.Results, ID)];
        isRaw = Type == EItemType.Resource;
    }

    // Fills fuelNeeds: for each fuel type, the bit set of fuel types that type accepts.
    public static void InitFuelNeeds()
    {
        fuelNeeds = new int[64];
        foreach (ItemProto item in LDB.items.dataArray)
        {
            if (item.FuelType > 0 && item.FuelType < 64)
                fuelNeeds[item.FuelType] |= item.FuelType;
        }
    }

    // The value shown for the item's description field at position `index` of DescFields.
    public string GetPropValue(int index, System.Text.StringBuilder sb, int incLevel)
    {
        switch (DescFields[index])
        {
            case 1: return produceFrom;
            case 2: return HeatValue + " J";
            case 3: return FuelType.ToString();
            case 15: return prefabDesc.beltSpeed + "/s";
            default: return "";
        }
    }
}

public class RecipeExecuteData
{
    public int[] requires;
    public int[] requireCounts;
    public int timeSpend;
    public int extraTimeSpend;
}

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public bool Handcraft;
    public bool Explicit;
    public int TimeSpend;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public int GridIndex;
    public string IconPath;
    public string IconTag;
    public string Description;
    public string description;
    public bool NonProductive;
    // Added by a preloader in a player's install.
    public double PowerFactor = 1.0;

    public TechProto preTech;
    private Sprite _iconSprite;

    public static Dictionary<int, RecipeExecuteData> recipeExecuteData = new Dictionary<int, RecipeExecuteData>();

    public Sprite iconSprite
    {
        // Always null in this stub, as with the item icon; the game loads the recipe's sprite from
        // IconPath on first use.
        get { return _iconSprite; }
    }

    public string madeFromString
    {
        get { return Localization.Translate(Type.ToString()); }
    }

    public override void RefreshTranslation()
    {
        name = Localization.Translate(Name);
        description = Localization.Translate(Description);
    }

    public void Preload(int _index)
    {
        RefreshTranslation();
        recipeExecuteData[ID] = new RecipeExecuteData
        {
            requires = Items,
            requireCounts = ItemCounts,
            timeSpend = TimeSpend * 10000,
            extraTimeSpend = TimeSpend * 100000
        };
    }
}

public class TechProto : Proto
{
    public string Desc;
    public string Conclusion;
    public string description;
    public string conclusion;
    public bool Published;
    public bool IsHiddenTech;
    public bool IsLabTech;
    public int[] PreItem;
    public int[] PreTechs;
    public int[] PreTechsImplicit;
    public bool PreTechsMax;
    public int[] Items;
    public int[] ItemPoints;
    public long HashNeeded;
    public int Level;
    public int MaxLevel;
    public int LevelCoef1;
    public int LevelCoef2;
    public int[] UnlockRecipes;
    public int[] UnlockFunctions;
    public double[] UnlockValues;
    public int[] AddItems;
    public int[] AddItemCounts;
    public int[] PropertyOverrideItems;
    public int[] PropertyItemCounts;
    public IDCNT[] PropertyOverrideItemArray;
    public string IconPath;
    public string IconTag;
    public Vector2 Position;

    public TechProto[] preTechArray;
    public TechProto[] postTechArray;
    public ItemProto[] itemArray;
    public RecipeProto[] unlockRecipeArray;
    public int[] unlockNeedItems;
    private Sprite _iconSprite;

    public static int[] matrixIds;

    public Sprite iconSprite
    {
        // Always null in this stub, as with the item icon; the game loads the tech's sprite from
        // IconPath on first use.
        get { return _iconSprite; }
    }

    // The research tree has one page for IDs below 2000 and one for the rest.
    public int page
    {
        get { return ID < 2000 ? 0 : 1; }
    }

    public override void RefreshTranslation()
    {
        name = Localization.Translate(Name);
        description = Localization.Translate(Desc);
        conclusion = Localization.Translate(Conclusion);
    }

    public long GetHashNeeded(int level)
    {
        if (level <= Level || LevelCoef1 == 0 && LevelCoef2 == 0)
            return HashNeeded;
        int d = level - Level;
        return HashNeeded + (long)LevelCoef1 * d * d + (long)LevelCoef2 * d;
    }

    public void Preload()
    {
        RefreshTranslation();
        itemArray = (Items ?? new int[0]).Select(id => LDB.items.Select(id)).ToArray();
        unlockRecipeArray = (UnlockRecipes ?? new int[0]).Select(id => LDB.recipes.Select(id)).ToArray();
        preTechArray = (PreTechs ?? new int[0]).Concat(PreTechsImplicit ?? new int[0])
            .Select(id => LDB.techs.Select(id)).Where(t => t != null).ToArray();
        if (PropertyOverrideItems != null && PropertyItemCounts != null)
            PropertyOverrideItemArray = PropertyOverrideItems.Select((id, i) => new IDCNT(id, PropertyItemCounts[i])).ToArray();
    }

    // Links the tree: the tech adds itself to the postTechArray of each of its prerequisites, and
    // becomes the preTech of the recipes it unlocks that have none.
    public void Preload2()
    {
        foreach (TechProto pre in preTechArray ?? new TechProto[0])
        {
            TechProto[] post = pre.postTechArray ?? new TechProto[0];
            if (!post.Contains(this))
                pre.postTechArray = post.Concat(new[] { this }).ToArray();
        }
        foreach (RecipeProto r in unlockRecipeArray ?? new RecipeProto[0])
        {
            if (r != null && r.preTech == null)
                r.preTech = this;
        }
    }

    // Collects the items needed along the prerequisite chain of `tech` (itself included) into
    // unlockNeedItems; `counts` marks items already taken, `visited` the techs already walked.
    private void RescurCalcUnlockNeedItems(TechProto tech, int[] counts, int[] visited)
    {
        if (tech == null || visited[tech.ID % visited.Length] != 0)
            return;
        visited[tech.ID % visited.Length] = 1;
        foreach (int item in tech.Items ?? new int[0])
            counts[item % counts.Length] = 1;
        foreach (int pre in (tech.PreTechs ?? new int[0]).Concat(tech.PreTechsImplicit ?? new int[0]))
            RescurCalcUnlockNeedItems(LDB.techs.Select(pre), counts, visited);
        if (tech == this)
            unlockNeedItems = Enumerable.Range(0, counts.Length).Where(i => counts[i] != 0).ToArray();
    }
}

public class ModelProto : Proto
{
    public string PrefabPath;
    public int RendererType;
    public int HpMax;
    public PrefabDesc prefabDesc;
}

public class VeinProto : Proto
{
    public string IconPath;
    public string IconTag;
    public string Description;
    public string description;
    public int ModelIndex;
    public int ModelCount;
    public int MiningItem;
    public PrefabDesc prefabDesc;
    private Sprite _iconSprite;
    private Sprite _iconSprite80px;

    public Sprite iconSprite
    {
        // Always null in this stub, as with the item icon; the game loads the vein's sprite from
        // IconPath on first use.
        get { return _iconSprite; }
    }

    public override void RefreshTranslation()
    {
        name = Localization.Translate(Name);
        description = Localization.Translate(Description);
    }

    public void Preload()
    {
        RefreshTranslation();
        if (ModelIndex > 0 && LDB.models.Exist(ModelIndex))
            prefabDesc = LDB.models.Select(ModelIndex).prefabDesc;
    }
}

public class ThemeProto : Proto
{
    public int[] VeinSpot;
}

public class MilestoneProto : Proto
{
    public string IconPath;
    public Vector2 Position;
    public string DefaultDesc;
    public string ConditionString;
    public int JournalPatternId;
    public string DeterminatorName;
    public long[] DeterminatorParams;
    private Sprite _iconSprite;

    public Sprite iconSprite
    {
        // Always null in this stub, as with the item icon; the game loads the milestone's sprite
        // from IconPath on first use.
        get { return _iconSprite; }
    }

    public void Preload()
    {
        RefreshTranslation();
    }
}

public class JournalPatternProto : Proto
{
    public string JournalDesc;
    public string journalDesc;
    public int[] DataTypes;

    public override void RefreshTranslation()
    {
        name = Localization.Translate(Name);
        journalDesc = Localization.Translate(JournalDesc);
    }

    public void Preload()
    {
        RefreshTranslation();
    }
}

public class PrefabDesc
{
    public bool isAssembler;
    public ERecipeType assemblerRecipeType;
    public int assemblerSpeed;
    public EMinerType minerType;
    public int minerPeriod;
    public bool veinMiner;
    public long workEnergyPerTick;
    public long idleEnergyPerTick;
    public long genEnergyPerTick;
    public int beltSpeed;
    public int inserterSTT;
    public int inserterGrade;
    public bool inserterCanStack;
    public int inserterStackSize;
    public Mesh[] lodMeshes;
    public Material[][] lodMaterials;
    public VertaBuffer[] lodVertas;
    public Material[] materials;
    public bool multiLevel;
    public bool multiLevelAllowPortsOrSlots;
    public Vector3 lapJoint;
    public int[] multiLevelAlternativeIds;
    public bool[] multiLevelAlternativeYawTransposes;
}
