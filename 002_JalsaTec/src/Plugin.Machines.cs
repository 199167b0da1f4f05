/*
 * Adds items, recipes, machines and techs to the game's prototype tables and reworks some existing
 * ones. The Register methods first check that their reserved ID ranges are free and throw
 * InvalidOperationException on any clash. They then build prototypes through AddItem, AddRecipe
 * and RegisterTech, which append to the shared items, recipes and extraTechs lists. The Apply and
 * Configure methods edit prototypes already in LDB: speeds, power, upgrade chains, grid slots and
 * icons. RecipeOwners maps a recipe ID to the tech that unlocks it, and RetiredRecipes keeps
 * recipes out of grid placement and unlock lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using CommonAPI;
using CommonAPI.Systems;
using HarmonyLib;
using NebulaAPI;
using NebulaAPI.Interfaces;
using xiaoye97;
using crecheng.DSPModSave;
using UnityEngine;
using Object = UnityEngine.Object;
namespace JalsaTec
{
    public sealed partial class Plugin : BaseUnityPlugin, IModCanSave, IMultiplayerModWithSettings
    {
        void RegisterProgression09()
        {
            // All four range checks run before anything is added, so a clash aborts this method
            // before it registers any prototype.
            for (int i=HorizonOre;i<=8286;i++) if (LDB.items.Exist(i)) throw new System.InvalidOperationException("ID de objeto ocupado: "+i);
            for (int i=SailRecipe;i<=9311;i++) if (LDB.recipes.Exist(i)) throw new System.InvalidOperationException("ID de receta ocupado: "+i);
            for (int i=858;i<=860;i++) if (LDB.models.Exist(i)) throw new System.InvalidOperationException("ID de modelo ocupado: "+i);
            for (int i=StellarTech;i<=EquipmentTech;i++) if (LDB.techs.Exist(i)) throw new System.InvalidOperationException("ID tecnológico ocupado: "+i);
            AddItem(HorizonOre,"Horizontita","Mena de planetas sólidos en sistemas de agujero negro.","Icons/ItemRecipe/iron-ore",111,1,new Color(.9f,.15f,.18f));
            AddItem(NeutronOre,"Neutronita","Mena de planetas sólidos en sistemas de estrella de neutrones.","Icons/ItemRecipe/iron-ore",112,1,new Color(.59f,.21f,.82f));
            // Arguments are id, name, grid slot, recipe ID, type, inputs, counts, ticks and tech;
            // for example, 8278 is made from 2 HorizonOre in 180 ticks and is unlocked by
            // StellarTech.
            AddStellarMaterial(8278,"Horizontita procesada",311,9302,1,new[]{HorizonOre},new[]{2},180,StellarTech);
            AddStellarMaterial(8279,"Neutronita refinada",312,9303,1,new[]{NeutronOre},new[]{2},180,StellarTech);
            AddStellarMaterial(8280,"Anillo de horizonte",411,9304,10,new[]{8278,8264},new[]{2,1},240,StellarTech);
            AddStellarMaterial(8281,"Bobina de neutrones",412,9305,10,new[]{8279,8259},new[]{2,2},240,StellarTech);
            AddStellarMaterial(Singularity,"Matriz de singularidad JOSE",511,9306,15,new[]{8280,8281,Matrix},new[]{1,1,1},300,SingularityTech);
            AddStellarMaterial(8286,"Núcleo de confinamiento estelar",811,9307,10,new[]{8278,8279,8266},new[]{2,2,1},360,SingularityTech);
            // The sail recipe is owned by tech 1993, which lies outside the tech range checked
            // above.
            AddRecipe(SailRecipe,"Vela solar de matriz multicolor",812,9,false,new[]{Matrix,6204,1123,1404},new[]{1,2,3,4},1501,4,240); RecipeOwners[SailRecipe]=1993;
            AddRecipe(UniversalRecipe,"Matriz universal de singularidad",813,15,false,new[]{Singularity,1120,1122},new[]{1,2,2},6006,4,360); RecipeOwners[UniversalRecipe]=EquipmentTech;
            // Output 1 and appearanceTemplate 0 make the machine reuse the template item's model
            // and icon.
            AddMachine(8283,858,2307,"Extractor de petróleo avanzado",614,9309,new[]{2307,8280,8286},new[]{1,2,1},EquipmentTech,1,0);
            AddMachine(8284,859,2308,"Refinería de petróleo avanzada",615,9310,new[]{2308,8281,8286},new[]{1,2,1},EquipmentTech,1,0);
            AddMachine(8285,860,2310,"Colisionador miniatura avanzado",616,9311,new[]{2310,8280,8281,8286},new[]{1,2,2,2},EquipmentTech,1,0);
            RegisterTech(StellarTech,"Mineralogía estelar JOSE",new[]{1704,1996},new[]{Matrix,Gravity},new[]{9302,9303,9304,9305});
            RegisterTech(SingularityTech,"Síntesis de singularidad JOSE",new[]{StellarTech},JoseMatrices,new[]{9306,9307});
            RegisterTech(EquipmentTech,"Confinamiento estelar JOSE",new[]{SingularityTech,1507,1142},new[]{Singularity},new[]{UniversalRecipe,9309,9310,9311});
            // Takes the last three extraTechs, which are the three registered just above, so no
            // tech may be registered between them and this loop. EquipmentTech gets q=20
            // (HashNeeded 1200, counts {20}); the other two get q=40 (HashNeeded 2400).
            for(int i=extraTechs.Count-3;i<extraTechs.Count;i++){TechProto t=extraTechs[i];int q=t.ID==EquipmentTech?20:40;t.HashNeeded=q*60;t.PropertyItemCounts=new[]{q};t.Desc=Text("Investigación industrial estelar. Consume "+q+" unidades de cada matriz indicada.");}
        }
        /// <summary>
        /// Gives Singularity the matrix icon and type 11 and every other material the plate icon
        /// and type 2. It then sets PreTechOverride on the item just appended and adds a recipe
        /// that yields one unit of the item, owned by the given tech.
        /// </summary>
        void AddStellarMaterial(int id,string name,int slot,int recipeId,int type,int[] inputs,int[] counts,int ticks,int tech=StellarTech)
        {AddItem(id,name,"Componente de la cadena industrial estelar JOSE.",id==Singularity?"Icons/ItemRecipe/t-matrix":"Icons/ItemRecipe/iron-plate",slot,id==Singularity?11:2,new Color(.55f,.35f,.85f));items[items.Count-1].PreTechOverride=tech;AddRecipe(recipeId,name,slot,type,false,inputs,counts,id,1,ticks);RecipeOwners[recipeId]=tech;}
        void ApplyOrbitalProgression()
        {
            // Both techs now require 1502 and cost 10 of item 6278. Their hash is 4800*60 = 288000
            // and 9600*60 = 576000, computed in long.
            TechProto orbital=LDB.techs.Select(1503);orbital.PreTechs=new[]{1502};orbital.PreTechsImplicit=new[]{1131,1711,1414,1403,1942};orbital.Items=new[]{6278};orbital.ItemPoints=new[]{10};orbital.HashNeeded=4800L*60L;
            TechProto network=LDB.techs.Select(1504);network.PreTechs=new[]{1502};network.PreTechsImplicit=new[]{1711,1414,1403,1942};network.Items=new[]{6278};network.ItemPoints=new[]{10};network.HashNeeded=9600L*60L;
            // ticks is left at 0, so recipe 72 keeps its original TimeSpend.
            ChangeRecipe(72,new[]{6502,1107,1105,1404,1205},new[]{4,8,12,8,20});
        }
        void ConfigureProgressionModels()
        {
            // Multiplying before dividing keeps precision: a generator at 1000 per tick drops to
            // 1000*85/100 = 850.
            ScaleGenerator(2203,85);ScaleGenerator(2204,80);ScaleGenerator(2205,40);
            // Index i pairs AdvancedEquipment[i] with base 2307, 2308 or 2310, so
            // AdvancedEquipment can have at most three entries.
            for(int i=0;i<AdvancedEquipment.Length;i++){int baseId=new[]{2307,2308,2310}[i];PrefabDesc pb=LDB.items.Select(baseId).prefabDesc;PrefabDesc pn=LDB.items.Select(AdvancedEquipment[i]).prefabDesc;
                // Entry 0 is treated as a miner: halving its period doubles its rate, with a floor
                // of 1 so a period of 1 stays valid (1/2 = 0 becomes 1).
                if(i==0){pn.minerPeriod=Math.Max(1,pb.minerPeriod/2);}
                else{checked{pn.assemblerSpeed=pb.assemblerSpeed*2;}pn.assemblerRecipeType=pb.assemblerRecipeType;}
                // Work power becomes 2.5x and idle power 2x; for example, 10000 becomes 25000. The
                // checked block throws OverflowException instead of wrapping.
                checked{pn.workEnergyPerTick=pb.workEnergyPerTick*5L/2L;pn.idleEnergyPerTick=pb.idleEnergyPerTick*2L;}
                // The base machine becomes grade 1 and the advanced one grade 2 in a shared
                // upgrade line.
                SetUpgradeChain(new[]{baseId,AdvancedEquipment[i]});}
        }
        static void ScaleGenerator(int itemId,int percent){PrefabDesc p=LDB.items.Select(itemId).prefabDesc;p.genEnergyPerTick=p.genEnergyPerTick*percent/100L;}
        /// <summary>
        /// Reads a grid value as tab*1000 + row*100 + column. For example, 1203 is tab 1, row 2,
        /// column 3 and passes; 1218 fails on column 18, and 0 fails on tab.
        /// </summary>
        internal static bool CatalogGrid21a(int grid)
        {
            return grid / 1000 > 0 && grid % 1000 / 100 >= 1 && grid % 1000 / 100 <= 9 && grid % 100 >= 1 && grid % 100 <= 17;
        }

        /// <summary>
        /// Runs only when mega21 is set and anchor recipe 9488 exists; the anchor's tab becomes the
        /// destination. Recipes that yield item 1503, sit in a valid slot and are not retired are
        /// moved there. Each keeps its slot if it is already on that tab and free; otherwise it
        /// takes the first free slot, scanning row by row.
        /// </summary>
        internal void MoveCarrierToMega21a()
        {
            if (!mega21) return;
            RecipeProto anchor = OriginalMegaRecipe21(9488);
            if (anchor == null) return;
            int megaTab = anchor.GridIndex / 1000;
            // Sorting by ID makes placement repeatable and decides which recipe's slot the item
            // inherits.
            RecipeProto[] moving = LDB.recipes.dataArray.Where(r => r.Results.Contains(1503) && CatalogGrid21a(r.GridIndex) && !RetiredRecipes.Contains(r.ID)).OrderBy(r => r.ID).ToArray();
            // Holds the slots of all other catalogued recipes; each assigned slot is added
            // afterwards, so two moved recipes never share one.
            HashSet<int> used = new HashSet<int>(LDB.recipes.dataArray.Where(r => !moving.Contains(r) && CatalogGrid21a(r.GridIndex)).Select(r => r.GridIndex));
            foreach (RecipeProto r in moving)
            {
                // With megaTab 3 and slot 3101 taken, the scan tries 3102, then 3103, and so on.
                // First throws if all 153 slots are taken.
                int grid = r.GridIndex / 1000 == megaTab && !used.Contains(r.GridIndex) ? r.GridIndex : Enumerable.Range(1, 9).SelectMany(row => Enumerable.Range(1, 17).Select(col => megaTab * 1000 + row * 100 + col)).First(g => !used.Contains(g));
                r.GridIndex = grid; used.Add(grid);
            }
            ItemProto carrier = LDB.items.Select(1503);
            // The item takes the slot of the lowest-ID moved recipe.
            if (carrier != null && moving.Length != 0) carrier.GridIndex = moving[0].GridIndex;
        }

        void RegisterEarlySails21a()
        {
            // Uses the first tech from ID 2000 up that unlocks function 12; a null UnlockFunctions
            // counts as empty.
            TechProto sailTemplate = LDB.techs.dataArray.FirstOrDefault(t => t.ID >= 2000 && (t.UnlockFunctions ?? new int[0]).Contains(12));
            // When no template exists, techs 2920 and 2921 are never queued, so ApplyEarlySails21a
            // returns without changes.
            if (sailTemplate == null) { Logger.LogWarning("JOSE21a: no se encontró plantilla de vida de velas; mejoras tempranas omitidas"); return; }
            for (int level = 0; level < 2; level++)
            {
                int id = 2920 + level;
                if (LDB.techs.Exist(id)) throw new InvalidOperationException("JOSE21a: ID de estabilidad orbital ocupado " + id);
                // Each clone is queued through LDBTool.PreAddProto; its fields are rewritten later
                // by ApplyEarlySails21a.
                TechProto novel = CloneDriveStage20(sailTemplate, 20 + level); novel.ID = id; novel.Level = novel.MaxLevel = 0; novel.Name = Text("Estabilidad orbital José " + (level + 1)); novel.UnlockFunctions = new[] { 12 }; novel.UnlockValues = new[] { 600.0 };
                LDBTool.PreAddProto(novel);
            }
        }

        void ApplyEarlySails21a()
        {
            // Excludes 2920 and 2921, which also unlock function 12, and picks the lowest Level,
            // then the lowest ID.
            TechProto sailTemplate = LDB.techs.dataArray.Where(t => t.ID >= 2000 && t.ID != 2920 && t.ID != 2921 && (t.UnlockFunctions ?? new int[0]).Contains(12)).OrderBy(t => t.Level).ThenBy(t => t.ID).FirstOrDefault();
            if (sailTemplate == null || !LDB.techs.Exist(2920) || !LDB.techs.Exist(2921)) return;
            for (int level = 0; level < 2; level++)
            {
                TechProto t = LDB.techs.Select(2920 + level);
                t.Name = Text("Estabilidad orbital José " + (level + 1));
                t.Desc = t.Conclusion = Text("Añade 10 minutos a la vida de las velas solares. Rama temprana opcional; las mejoras originales conservan su progreso y costes.");
                t.Level = t.MaxLevel = t.LevelCoef1 = t.LevelCoef2 = 0;
                // Level 0 hangs off JoseRoot13. Level 1 needs level 0 plus tech 1992, which chains
                // the two.
                t.PreTechs = level == 0 ? new[] { JoseRoot13 } : new[] { 2920, 1992 };
                t.PreTechsImplicit = t.PreItem = new int[0];
                // Level 0 costs 60 Photon; level 1 costs 100 each of item 6278 and Gravity. Both
                // use a hash of 3600.
                t.Items = level == 0 ? new[] { Photon } : new[] { 6278, Gravity };
                t.ItemPoints = level == 0 ? new[] { 60 } : new[] { 100, 100 };
                t.HashNeeded = 60L * 60L;
                // Cloned so the property arrays do not share storage with Items and ItemPoints.
                t.PropertyOverrideItems = (int[])t.Items.Clone();
                t.PropertyItemCounts = (int[])t.ItemPoints.Clone();
                t.PropertyOverrideItemArray = new IDCNT[0];
                t.UnlockFunctions = new[] { 12 };
                // The 600.0 unlock value matches the 10 minutes given in the description.
                t.UnlockValues = new[] { 600.0 };
                t.UnlockRecipes = new int[0];
                t.AddItems = new int[0];
                t.AddItemCounts = new int[0];
                t.IsLabTech = t.Published = true;
                t.IsHiddenTech = false;
                // Places the two techs 8 and 4 units left of the template and 4 units above it.
                t.Position = new Vector2(sailTemplate.Position.x - 8f + 4 * level, sailTemplate.Position.y - 4f);
                t.postTechArray = null;
            }
            // Makes the template depend on 2921. Distinct stops a repeated call from adding it
            // twice.
            sailTemplate.PreTechs = (sailTemplate.PreTechs ?? new int[0]).Concat(new[] { 2921 }).Distinct().ToArray();
        }
        /// <summary>
        /// Reserves items 8270-8275, models 852-857, recipes 9280-9300 and techs 1994-1996 before
        /// building the industry tiers.
        /// </summary>
        void RegisterIndustry()
        {
            for(int i=8270;i<=8275;i++) if(LDB.items.Exist(i)) throw new InvalidOperationException("Item industrial ocupado "+i);
            for(int i=852;i<=857;i++) if(LDB.models.Exist(i)) throw new InvalidOperationException("Modelo industrial ocupado "+i);
            for(int i=9280;i<=9300;i++) if(LDB.recipes.Exist(i)) throw new InvalidOperationException("Receta industrial ocupada "+i);
            for(int i=1994;i<=1996;i++) if(LDB.techs.Exist(i)) throw new InvalidOperationException("Tecnologia industrial ocupada "+i);
            AddMachine(8270,852,2303,"Ensamblador nebulitico",404,9280,new[]{2304,Mineral,8266},new[]{1,20,8},1995,appearanceTemplate:2304);
            AddMachine(8271,853,2302,"Horno nebulitico",504,9281,new[]{2315,Mineral,8265},new[]{1,20,8},1995,appearanceTemplate:2302);
            AddMachine(8272,854,2315,"Horno preciso",505,9282,new[]{8271,8266,1303,1126},new[]{1,12,12,6},1996,appearanceTemplate:2319);
            // Belt recipes yield 3 per craft; appearanceTemplate 2002 supplies the model and icon.
            AddMachine(8273,855,2003,"Cinta nebulitica",604,9283,new[]{2003,Mineral,8262},new[]{3,2,1},1995,3,2002);
            AddMachine(8274,856,2003,"Cinta precisa",605,9284,new[]{8273,8266,1124},new[]{3,1,2},1996,3);
            AddMachine(8275,857,2014,"Brazo supremo",705,9285,new[]{2014,8266,8265,1303},new[]{1,4,2,4},1996);
            // Adds one 1:1 Mineral recipe of 180 ticks per BaseAlternatives entry, at IDs 9290
            // upward; AlternativeNames must be at least as long. Only IDs up to 9300 were checked
            // as free.
            for(int i=0;i<BaseAlternatives.Length;i++){AddRecipe(9290+i,AlternativeNames[i]+" - Pro",801+i,4,false,new[]{Mineral},new[]{1},Mineral,1,180);RecipeProto r=recipes[recipes.Count-1];r.Explicit=true;stellarRecipes.Add(r);RecipeOwners[r.ID]=1994;}
            // Unlocks recipes 46 and 116 plus every recipe in stellarRecipes at this point, not
            // only those added just above.
            RegisterTech(1994,"Industria estandar JOSE",new[]{1992},new[]{Photon},new[]{46,116}.Concat(stellarRecipes.Select(x=>x.ID)).ToArray());
            RegisterTech(1995,"Industria nebulitica JOSE",new[]{1994,Research},new[]{Photon,Gravity},new[]{9280,9281,9283});
            RegisterTech(1996,"Industria precisa JOSE",new[]{1995,1993},JoseMatrices,new[]{47,9282,9284,9285});
            // Overwrites the hash of the three techs just registered with 2400, 3600 and 4800.
            extraTechs[extraTechs.Count-3].HashNeeded=40*60L;extraTechs[extraTechs.Count-2].HashNeeded=60*60L;extraTechs[extraTechs.Count-1].HashNeeded=80*60L;
            // Reaches every extraTechs entry with ID 1994 or above, and sets its per-matrix count
            // to HashNeeded/60; for the three new techs that is 40, 60 and 80.
            foreach(TechProto t in extraTechs.Where(x=>x.ID>=1994)){t.Desc=Text("Desbloquea el siguiente escalon industrial JOSE. Coste: "+(t.HashNeeded/60L)+" unidades de cada matriz indicada.");t.PropertyItemCounts=new[]{(int)(t.HashNeeded/60L)};}
            RecipeOwners[46]=1994;RecipeOwners[116]=1994;RecipeOwners[47]=1996;RecipeOwners[153]=1901;
        }
        /// <summary>
        /// The template supplies HP, stack size, build mode and description fields. A nonzero
        /// appearanceTemplate supplies the icon, prefab path and renderer type instead of the
        /// template.
        /// </summary>
        void AddMachine(int id,int modelId,int template,string name,int slot,int recipeId,int[] input,int[] counts,int tech,int output=1,int appearanceTemplate=0)
        {
            ItemProto source=LDB.items.Select(template);ItemProto appearanceSource=appearanceTemplate==0?source:LDB.items.Select(appearanceTemplate);ModelProto sourceModel=LDB.models.Select(appearanceSource.ModelIndex);
            AddItem(id,name,"Familia industrial JOSE. Mejora con U; consulta VALORES.md.",appearanceSource.IconPath,slot,6,new Color(.6f,.85f,1f));
            ItemProto item=items[items.Count-1];item.HpMax=source.HpMax;item.StackSize=source.StackSize;item.PreTechOverride=tech;
            ModelProto m=ProtoRegistry.RegisterModel(modelId,item,sourceModel.PrefabPath,null,source.DescFields,0,0,new int[0],sourceModel.RendererType);item.BuildMode=source.BuildMode;
            // The model must keep its requested ID, because the reserved ranges checked by the
            // callers rely on it.
            if(m.ID!=modelId)throw new InvalidOperationException("Modelo remapeado "+modelId);
            // Machine recipes use type 4, take 360 ticks and yield output units.
            AddRecipe(recipeId,name,slot,4,true,input,counts,id,output,360);RecipeOwners[recipeId]=tech;
        }
        /// <summary>
        /// Throws when the recipe is missing. A ticks value of 0 or less keeps TimeSpend. The
        /// arrays are assigned as given, and the recipe is recorded in changedRecipes.
        /// </summary>
        void ChangeRecipe(int id,int[] input,int[] counts,int ticks=0){RecipeProto r=LDB.recipes.Select(id);if(r==null)throw new InvalidOperationException("Falta receta "+id);r.Items=input;r.ItemCounts=counts;if(ticks>0)r.TimeSpend=ticks;changedRecipes.Add(r);}
        /// <summary>
        /// Grade is the 1-based position in the line. Each item gets its own clone of the whole
        /// line.
        /// </summary>
        internal static void SetUpgradeChain(int[] line){for(int i=0;i<line.Length;i++){ItemProto item=LDB.items.Select(line[i]);item.Grade=i+1;item.Upgrades=(int[])line.Clone();}}
        void ConfigureIndustryModels()
        {
            foreach(int[] line in MachineLines)SetUpgradeChain(line);
            long[] assembler={12000,32000,60000,96000,140000},smelter={12000,32000,60000,96000,140000};int[] beltSpeed={2,5,10,15,20};
            for(int i=0;i<5;i++){PrefabDesc a=LDB.items.Select(MachineLines[0][i]).prefabDesc,s=LDB.items.Select(MachineLines[1][i]).prefabDesc;a.assemblerRecipeType=(ERecipeType)18;s.assemblerRecipeType=(ERecipeType)19;a.assemblerSpeed=s.assemblerSpeed=(int)Math.Round(MainSpeeds[i]*10000);a.workEnergyPerTick=assembler[i];s.workEnergyPerTick=smelter[i];a.idleEnergyPerTick=s.idleEnergyPerTick=400*(i+1);}
            for(int i=0;i<5;i++)LDB.items.Select(MachineLines[2][i]).prefabDesc.beltSpeed=beltSpeed[i];
            // The arm takes its grade and stacking from item 2014, with its own transfer time and
            // power.
            PrefabDesc arm=LDB.items.Select(8275).prefabDesc,old=LDB.items.Select(2014).prefabDesc;arm.inserterSTT=5000;arm.workEnergyPerTick=12000;arm.idleEnergyPerTick=150;arm.inserterGrade=old.inserterGrade;arm.inserterCanStack=old.inserterCanStack;arm.inserterStackSize=old.inserterStackSize;
        }
        /// <summary>
        /// The palette ensures each distinct material is tinted once, and the main and LOD arrays
        /// then share that copy. Copy rewrites the arrays in place; lodMaterials may be null.
        /// </summary>
        void TintMachine(int id,Color tint){PrefabDesc p=LDB.items.Select(id).prefabDesc;Dictionary<Material,Material> palette=new Dictionary<Material,Material>();Material[] Copy(Material[] mats){for(int i=0;i<mats.Length;i++)mats[i]=palette.TryGetValue(mats[i],out Material c)?c:palette[mats[i]]=TintedCopy(mats[i],tint);return mats;}if(p.lodMaterials!=null)p.lodMaterials=p.lodMaterials.Select(Copy).ToArray();p.materials=Copy(p.materials);}

        /// <summary>
        /// Machines listed here keep their original icon and are skipped by
        /// ApplyBuildingIconColors.
        /// </summary>
        static bool UsesOriginalAppearance(int id){return id==2303||id==2302||id==2305||id==2315||id==8272||id==8270||id==2001||id==8273||id==8274||(id>=2011&&id<=2014);}
        /// <summary>
        /// The tier must be a valid index into TierColors.
        /// </summary>
        internal static Color BeltTierColor(int tier){return TierColors[tier];}
        void ApplyBuildingIconColors()
        {
            // The color follows the tier index, so the first tier of every line gets
            // TierColors[0].
            for(int line=0;line<MachineLines.Length;line++)for(int tier=0;tier<MachineLines[line].Length;tier++)if(!UsesOriginalAppearance(MachineLines[line][tier]))ApplyBuildingIconColor(MachineLines[line][tier],TierColors[tier]);
            for(int i=0;i<AdvancedEquipment.Length;i++)ApplyBuildingIconColor(AdvancedEquipment[i],EquipmentColors[i]);
            Logger.LogInfo("JOSE 10f ICONOS | aspectos originales y colores claros aplicados");
        }
        /// <summary>
        /// Throws when the item has no icon. Otherwise it builds a tinted copy of the icon as an
        /// 80x80 sprite with a centered pivot. The private _iconSprite field is set by reflection
        /// on the item and on every recipe whose only result is that item.
        /// </summary>
        static void ApplyBuildingIconColor(int id,Color color)
        {
            ItemProto p=LDB.items.Select(id);Sprite source=p.iconSprite;if(source==null)throw new InvalidOperationException("Falta icono del edificio "+id);
            Texture2D colored=AppearancePixels.Copy(source.texture,source.rect,color);colored.name="JOSE icon "+id;
            Sprite sprite=Sprite.Create(colored,new Rect(0f,0f,80f,80f),new Vector2(.5f,.5f),100f);
            AccessTools.Field(typeof(ItemProto),"_iconSprite").SetValue(p,sprite);
            foreach(RecipeProto r in LDB.recipes.dataArray.Where(r=>r.Results.Length==1&&r.Results[0]==id))AccessTools.Field(typeof(RecipeProto),"_iconSprite").SetValue(r,sprite);
        }
        internal int AstralTab29{get{return tab;}} internal int FuelTab29{get{return fuelTab;}}
        void ApplyRecipes32()
        {
            // Recipe 9345 takes the inputs, counts, time and result counts of 9448 as clones, so
            // the two recipes share no arrays.
            RecipeProto o=LDB.recipes.Select(9448),c=LDB.recipes.Select(9345);ChangeRecipe(9345,(int[])o.Items.Clone(),(int[])o.ItemCounts.Clone(),o.TimeSpend);c.ResultCounts=(int[])o.ResultCounts.Clone();c.Name=Text("Cristal de petróleo");c.Explicit=false;c.Description=Text("Cristalización de sales petroquímicas, magma y alquitrán. Única receta del cristal de petróleo.");
            // A GridIndex of 0 fails CatalogGrid21a, which keeps removed recipes out of slot
            // placement.
            foreach(int id in RemovedAlternatives32){RecipeProto r=LDB.recipes.Select(id);r.GridIndex=0;r.Handcraft=false;r.Explicit=true;RecipeOwners.Remove(id);}
            // Strips retired recipes from every tech's unlock list; a null list becomes empty.
            foreach(TechProto t in LDB.techs.dataArray)t.UnlockRecipes=(t.UnlockRecipes??new int[0]).Where(id=>!RetiredRecipes.Contains(id)).ToArray();
            EnforceTritium32();
            RecipeBadges.Invalidate();
        }
        /// <summary>
        /// Returns when recipe 9444 is absent. If the recipe is not on tab 1, it moves to the first
        /// tab-1 slot (1101 to 1917) that no other non-retired recipe uses; First throws if the tab
        /// is full. The Tritium31 item then mirrors the recipe's slot.
        /// </summary>
        static void EnforceTritium32()
        {
            RecipeProto r=LDB.recipes.Select(9444);if(r==null)return;
            if(r.GridIndex/1000!=1){
                HashSet<int> occupied=new HashSet<int>(LDB.recipes.dataArray.Where(x=>x.ID!=9444&&!RetiredRecipes.Contains(x.ID)).Select(x=>x.GridIndex));
                r.GridIndex=Enumerable.Range(1,9).SelectMany(row=>Enumerable.Range(1,17).Select(col=>1000+100*row+col)).First(i=>!occupied.Contains(i));
            }
            LDB.items.Select(Tritium31).GridIndex=r.GridIndex;
        }
        /// <summary>
        /// Merges explicit and implicit prerequisites without duplicates; a null array counts as
        /// empty.
        /// </summary>
        internal static int[] Parents32(TechProto t){return (t.PreTechs??new int[0]).Concat(t.PreTechsImplicit??new int[0]).Distinct().ToArray();}
        /// <summary>
        /// Performs a depth-first search up the prerequisites: target 1502 from start 1503 with
        /// PreTechs {1502} recurses once and returns true. The shared visited set stops cycles and
        /// repeat visits, and IDs missing from map are dead ends.
        /// </summary>
        internal static bool Ancestor32(int target,int start,Dictionary<int,TechProto> map,HashSet<int> visited){if(start==target)return true;if(!visited.Add(start)||!map.ContainsKey(start))return false;return Parents32(map[start]).Any(p=>Ancestor32(target,p,map,visited));}
    }
}
