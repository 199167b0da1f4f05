/*
 * Adds Drive Engine research stages, rebuilds the Drive Engine chain, moves saved progress onto
 * the new chain, and rescales research costs, on top of a shared table of item, recipe and
 * technology IDs. RegisterDriveUpgrades20 clones Drive Engine 6 (2906) into stages 7–11 and
 * registers them before the tech table is built. ApplyDriveUpgrades20 then rewrites stages 3–11
 * and points other techs' prerequisites at the new stage IDs. SyncDriveStates20 converts a save's
 * tech states and research queue once per save, guarded by a feature key, and derives the mecha's
 * cruise speed with CruiseFromHistory20. ApplyResearchBalance34B scales the item cost and hash
 * count of each matching lab tech once, recording a baseline per tech.
 */
using BepInEx;
using BepInEx.Configuration;
using CommonAPI;
using CommonAPI.Systems;
using crecheng.DSPModSave;
using HarmonyLib;
using NebulaAPI.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using UnityEngine;
using xiaoye97;

namespace JalsaTec
{
    [BepInPlugin("com.jose.modjose.genesistest", "Astral", "1.0.0")]
    [BepInDependency("org.LoShin.GenesisBook", "3.2.3")]
    [BepInDependency("Gnimaerd.DSP.plugin.MoreMegaStructure", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("lltcggie.DSP.plugin.AssemblerVerticalConstruction", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [CommonAPISubmoduleDependency("TabSystem", "LocalizationModule", "ProtoRegistry")]
    [ModSaveSettings(LoadOrder = LoadOrder.Preload)]
    public sealed partial class Plugin : BaseUnityPlugin, IModCanSave, IMultiplayerModWithSettings, IMultiplayerMod
    {
        /// <summary>
        /// Feature key that SyncDriveStates20 registers in the game history after converting the
        /// drive states. When the key is present, a later load only recomputes the cruise speed.
        /// </summary>
        internal const int DriveMigration20 = 1948318020;
        /// <summary>
        /// With this key, SyncDriveStates20 carries levels 3–10 over in place and takes the
        /// repeatable stage's progress from 2910 when 2910 is done. It checks this key before
        /// PreviousDriveMigration18, so a save that has both keys is handled as this one.
        /// </summary>
        private const int PreviousDriveMigration19 = 1948318019;
        /// <summary>
        /// With this key, SyncDriveStates20 carries levels 3–10 over in place and takes the
        /// repeatable stage's state from 2911.
        /// </summary>
        private const int PreviousDriveMigration18 = 1948318018;

        /// <summary>
        /// TierNames, FamilyNames and TierColors each hold five entries, as do MainSpeeds and every
        /// row of MachineLines.
        /// </summary>
        private static readonly string[] TierNames = { "Amarillo", "Morado", "Azul", "Rojo", "Blanco" };
        private static readonly string[] FamilyNames = { "combustión", "deuterio", "cohete plasmado", "pila de fisión", "warp" };
        private static readonly Color32[] TierColors = { new Color32(255,212,66,255), new Color32(160,90,230,255), new Color32(70,145,255,255), new Color32(225,80,90,255), new Color32(235,240,245,255) };
        internal const int HorizonOre = 8276; internal const int NeutronOre = 8277; internal const int Singularity = 8282;

        internal static readonly int[] ExtendedMatrices =
        {
            Plugin.Matrix,Plugin.Photon,Plugin.Gravity,Plugin.Singularity,Plugin.EclipsedPhoton25,Plugin.OverchargedGravity25,Plugin.CyberMatrix29B
        };

        private const int StellarTech = 1997;
        private const int SingularityTech = 1998;
        private const int EquipmentTech = 1999;
        private const int SailRecipe = 9301;
        private const int UniversalRecipe = 9308;
        private static readonly int[] AdvancedEquipment = { 8283,8284,8285 };
        internal static readonly HashSet<int> RetiredRecipes = new HashSet<int> { 9252,9253,9255,9257,9285,9300,9503,9508,9509 };
        internal static readonly HashSet<int> RetiredItems = new HashSet<int> { 6007,6008 };
        internal static readonly HashSet<int> RetiredTechs = new HashSet<int> { 1938,1963,1964,1996,1993,1994,1995,1948,1990,1987,1936,1918,1493 };
        /// <summary>
        /// Its keys are four of the IDs in RetiredRecipes.
        /// </summary>
        private static readonly Dictionary<int,int> RecipeOwners = new Dictionary<int,int> { {9257,4},{9503,1202},{9508,1205},{9509,1130} };
        internal static readonly int[][] MachineLines =
        {
            new[] { 2303,8269,2304,8270,2305 },
            new[] { 2302,8253,2315,8271,8272 },
            new[] { 2001,2002,2003,8273,8274 },
            new[] { 2011,2012,2013,2014,8275 }
        };
        /// <summary>
        /// BaseAlternatives, RareAlternatives and AlternativeNames each hold eleven entries, so an
        /// index in one matches the same position in the others.
        /// </summary>
        private static readonly int[] BaseAlternatives = { 60,37,31,33,714,28,68,99,51,74,78 };
        private static readonly int[] RareAlternatives = { 61,62,32,35,709,29,69,100,519,541,79 };
        private static readonly string[] AlternativeNames = { "Diamante","Silicio cristalino","Grafeno","Nanotubos de carbono","Cristal de titanio","Cristal de Casimir","Combinador de fotones","Contenedor de particulas","Procesador","Almacenamiento masa-energia","Distorsionador espacial" };

        internal int matrixTab;
        private static readonly Color[] EquipmentColors =
        {
            new Color(.19f,.82f,.52f), new Color(1,.72f,.25f), new Color(1,.86f,.34f),
            new Color(.28f,.62f,1), new Color(1,.23f,.23f), new Color(.23f,1,.45f), new Color(.37f,.58f,1), new Color(1,.45f,.09f)
        };

        /// <summary>
        /// The literal 8298 here is the same ID as EclipsedPhoton25.
        /// </summary>
        internal static readonly int[] RemovedAlternatives32 =
        {
            Plugin.Prism,Plugin.Argon,Plugin.Neon,Plugin.Xenon,Plugin.Diamond,Plugin.Lattice,Plugin.Magnet,Plugin.Armor,Plugin.Superconductor,
            Plugin.GasCell,Plugin.Containment,Plugin.Magma29B,Plugin.Refractory29B,Plugin.ZirconAlloy29B,Plugin.Mercury29B,Plugin.NeuroChip29B,
            Plugin.CyberMatrix29B,8298,JOSE20.Phaser,JOSE20.Graviton,JOSE20.Excimer,JOSE20.Tachyon,JOSE20.PhasonMotor
        };
        /// <summary>
        /// Some IDs such as 5803 and 1203 are listed twice; the HashSet keeps a single copy of
        /// each.
        /// </summary>
        internal static readonly HashSet<int> HiddenNodes32 = new HashSet<int>
        {
            6003,1104,1103,1108,1203,1204,5803,2104,1910,1240,1409,1304,9456,1501,1502,1105,5601,5602,5603,
            1402,1604,1919,1952,6006,6007,6008,1001,1002,1003,1126,
            1127,1128,3402,3403,6013,5801,5802,5803,1203
        };

        internal const int DriveMigration32 = 1948318032;
        internal const int EclipsedPhoton25 = 8298;
        internal const int OverchargedGravity25 = 8299;
        internal const int GermaniumOre29B = 8360;
        internal const int ZirconOre29B = 8361;
        internal const int Germanium29B = 8362;
        internal const int Zirconium29B = 8363;
        internal const int Wafer29B = 8364;
        internal const int Controller29B = 8365;
        internal const int Refractory29B = 8366;
        internal const int Mercury29B = 8367;
        internal const int Magma29B = 8368;
        internal const int ZirconAlloy29B = 8369;
        internal const int CyberMatrix29B = 8370;
        internal const int NeuroChip29B = 8371;
        public const string Guid = "com.jose.modjose.genesistest";
        internal const int Mineral = 8250; internal const int Alloy = 8251; internal const int Matrix = 8252; internal const int Research = 1991;
        internal const int InitialTech = 1941;
        private const int Foundry = 8253;
        private const int FoundryRecipe = 9256;
        private const int FoundryModel = 850;
        internal static Plugin Instance;
        internal static volatile bool Ready;
        internal static long MatrixProduced;
        internal static long ResearchPointsConsumed;
        private int tab;
        private bool failed;
        private GameData observed;
        private Harmony harmony;
        private TechProto technology;
        private int fuelTab;
        private bool diagnosticLabCounters;
        private bool initializationWarningShown;
        private string initializationFailure;

        internal static readonly int[] AdvancedChemistry37H =
        { JOSE37A.GermaniumMetal, JOSE37A.ZirconiumMetal, JOSE37A.MercuryMetal, JOSE37A.MagmaMetal, JOSE37A.PetroCrystalMetal };

        private const string MegaGuid21 = "Gnimaerd.DSP.plugin.MoreMegaStructure";
        private bool mega21;
        internal static readonly int[] MegaTargets21 = { Matrix,JOSE20.DriveMatrix };
        internal static readonly int[] MegaRecipeIds21 = { 234,235 };
        internal static readonly Dictionary<int,int> StellarOriginals37C = new Dictionary<int,int>();
        internal const int ResonatorAdvanced40 = 9455;
        internal static readonly int[] Mega42 = { 6257,6258,6259,6264,6260,6265 };
        internal const int Salts29 = 8300;
        internal const int PetroCrystal29 = 8301;
        internal const int NebCon29 = 8350; internal const int Insulator29 = 8351; internal const int Additive29 = 8352; internal const int Glass29 = 8353; internal const int HorizonMetal29 = 8354; internal const int NeutronMetal29 = 8355;
        private static readonly Dictionary<int,int> TimeBases29 = new Dictionary<int,int>();
        internal static readonly int[] SlowRecipes29 = { 27, 9369 };
        internal const int ThoriumCeramic29A = 8356; internal const int ActinicGlass29A = 8357; internal const int IrradiationCell29A = 8358; internal const int RadiometricCircuit29A = 8359;
        private const int JoseRoot13 = 1964;
        /// <summary>
        /// ApplyDriveUpgrades20 uses five of these names (PreTechs, PreTechsImplicit, PreItem,
        /// UnlockFunctions, UnlockValues) plus IconPath as keys into genesisTree13[2904].
        /// </summary>
        private static readonly string[] TreeFields13 = { "PreTechs", "PreTechsImplicit", "PreItem", "Items", "ItemPoints", "HashNeeded", "LevelCoef1", "LevelCoef2", "UnlockRecipes", "UnlockFunctions", "UnlockValues", "AddItems", "AddItemCounts", "IconPath", "Desc", "Conclusion", "Position" };
        internal const int Electro31 = 8374; internal const int ThermalGlass31 = 8375; internal const int GeCircuit31 = 8376; internal const int ZrCoat31 = 8377; internal const int Tritium31 = 8378;
        private const int PrecisionTech = 1988;
        private const int UniversalEfficiencyTech = 1989;
        private const int Prism = 8287;private const int Argon = 8288;private const int Neon = 8289;private const int Xenon = 8290;private const int Diamond = 8291;private const int Lattice = 8292;private const int Magnet = 8293;private const int Armor = 8294;private const int Superconductor = 8295;private const int GasCell = 8296;private const int Containment = 8297;
        internal static readonly double[] MainSpeeds = { 1.5,3,4.5,7,10 };
        internal const int Aurorite = 8254; internal const int Photon = 8267; internal const int Gravity = 8268; internal const int Assembler = 8269;
        internal static readonly int[] JoseMatrices = { Matrix,EclipsedPhoton25,OverchargedGravity25 };
        private static readonly Dictionary<int,string> IconNames = new Dictionary<int,string>{
            {Mineral,"IconMineral.png"},{Alloy,"IconAlloy.png"},{Matrix,"IconMatrix_of_silicon.png"},{6012,"IconMiner_of_silicon.png"},
            {6013,"IconFoundry_of_silicon.png"},{6014,"IconProcessor_of_silicon.png"},{804,"IconLab2Model.png"},{Foundry,"IconFoundryModel.png"}};

        /// <summary>
        /// Builds drive stage 2900+level from a template. For example, level 7 yields ID 2907 with
        /// prerequisite 2906, and level 11 yields 2911 with MaxLevel 10000, which makes it the
        /// repeatable stage.
        /// </summary>
        internal static TechProto CloneDriveStage20(TechProto template, int level)
        {
            // MemberwiseClone is protected on object, so it is called through reflection. The
            // result is a shallow copy that still shares reference-type fields with the template.
            TechProto stage = (TechProto)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(template, null);
            // Replaces every writable array field with its own copy so later edits to the stage
            // leave the template's arrays untouched. Readonly fields are skipped because SetValue
            // on them is not allowed here.
            foreach (FieldInfo field in typeof(TechProto).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object value = field.GetValue(stage);
                if (value is Array && !field.IsInitOnly) field.SetValue(stage, ((Array)value).Clone());
            }
            stage.ID = 2900 + level;
            stage.Level = level;
            stage.MaxLevel = level == 11 ? 10000 : level;
            stage.IconTag = "jose-drive-" + level;
            stage.PreTechs = new[] { 2899 + level };
            // The stage starts with nothing to unlock, no items granted and a single prerequisite
            // on the previous stage. ApplyDriveUpgrades20 fills in the real unlocks and costs
            // later.
            stage.PreTechsImplicit = new int[0];
            stage.PreItem = new int[0];
            stage.PreTechsMax = false;
            stage.UnlockRecipes = new int[0];
            stage.UnlockFunctions = new int[0];
            stage.UnlockValues = new double[0];
            stage.AddItems = new int[0];
            stage.AddItemCounts = new int[0];
            stage.Published = true;
            stage.IsHiddenTech = false;
            // Clears the cached list of successor techs inherited from the template.
            stage.postTechArray = null;
            return stage;
        }

        /// <summary>
        /// Runs while protos can still be queued with LDBTool.PreAddProto, and must run before
        /// ApplyDriveUpgrades20 selects IDs 2907–2911. It throws if template 2906 is absent, or if
        /// an ID in 2907–2911 is held by a tech that IsNativeDriveStage20 rejects.
        /// </summary>
        private void RegisterDriveUpgrades20()
        {
            TechProto template = LDB.techs.Select(2906);
            if (template == null) throw new InvalidOperationException("JOSE20: falta Drive Engine 6 original (2906).");
            for (int level = 7; level <= 11; level++)
            {
                int id = 2900 + level;
                // An existing ID is reused only when it looks like a native drive stage of the
                // same level. Otherwise registration stops rather than overwrite another mod's
                // tech.
                if (LDB.techs.Exist(id))
                {
                    TechProto existing = LDB.techs.Select(id);
                    if (!IsNativeDriveStage20(existing, template, level)) throw new InvalidOperationException("JOSE20: ID de motor ajeno ocupado: " + id);
                    Logger.LogInfo("JOSE20 DRIVE | reutiliza escalón original " + existing.ID);
                }
                else
                {
                    TechProto stage = CloneDriveStage20(template, level);
                    LDBTool.PreAddProto(stage);
                    // Registration is checked after the add: if the queued proto ends up with an
                    // ID other than 2900+level, the stage chain would break, so this throws.
                    if (stage.ID != id) throw new InvalidOperationException("JOSE20: ID de motor remapeado " + level);
                }
            }
        }

        /// <summary>
        /// Treats a tech as a native drive stage when its Level equals the requested level and
        /// either its Name or its IconPath equals the template's.
        /// </summary>
        internal static bool IsNativeDriveStage20(TechProto existing, TechProto template, int level)
        {
            return existing != null && template != null && existing.Level == level && (existing.Name == template.Name || existing.IconPath == template.IconPath);
        }

        /// <summary>
        /// Redirects old warp stages to their new positions: 2904→2908, 2905→2909 and 2906→2910.
        /// Every other ID passes through unchanged.
        /// </summary>
        private static int MapNativeDrive20(int id)
        {
            switch (id)
            {
                case 2904: return 2908;
                case 2905: return 2909;
                case 2906: return 2910;
                default: return id;
            }
        }

        private void ApplyDriveUpgrades20()
        {
            // Reads the stored data for Drive Engine 4 (2904) from genesisTree13. Its warp unlock
            // data is copied into stage 8.
            Dictionary<string, object> warpTemplate = genesisTree13[2904];
            int[] functions = (int[])warpTemplate["UnlockFunctions"];
            double[] values = (double[])warpTemplate["UnlockValues"];
            // Requires the unlock arrays to be the same length and to contain function 4 with a
            // value of at least 3 at the same index; otherwise this throws before any tech is
            // changed.
            if (functions == null || values == null || functions.Length != values.Length || !functions.Where((id, index) => id == 4 && values[index] >= 3d).Any())
                throw new InvalidOperationException("JOSE20: la plantilla Drive Engine 4 no desbloquea warp como se esperaba.");

            // Every tech outside 2901–2911 has its prerequisites remapped with MapNativeDrive20.
            // Distinct drops the duplicate when a tech already listed both the old and the new ID.
            foreach (TechProto other in LDB.techs.dataArray.Where(t => t.ID < 2901 || t.ID > 2911))
            {
                other.PreTechs = (other.PreTechs ?? new int[0]).Select(MapNativeDrive20).Distinct().ToArray();
                other.PreTechsImplicit = (other.PreTechsImplicit ?? new int[0]).Select(MapNativeDrive20).Distinct().ToArray();
                other.postTechArray = null;
            }

            // Stage positions are laid out to the right of stage 3: x grows by 4 per level, so
            // level 3 sits at origin.x and level 11 at origin.x + 32.
            Vector2 origin = LDB.techs.Select(2903).Position;
            // Nine cost rows, one for each level 3–11 and indexed by level - 3. Each row of
            // costItems pairs position by position with the row of costPoints.
            int[][] costItems =
            {
                new[] { 6278, 6003 }, new[] { 6003, Photon }, new[] { 6003, Gravity, Matrix }, new[] { 6004, Matrix }, new[] { 6279, Matrix },
                new[] { 6278, 6279 }, new[] { 6005, Matrix }, new[] { 6280, Matrix }, new[] { 6006 }
            };
            int[][] costPoints =
            {
                new[] { 200, 200 }, new[] { 300, 250 }, new[] { 500, 400, 200 }, new[] { 800, 600 }, new[] { 1200, 1200 },
                new[] { 2000, 2000 }, new[] { 1500, 1500 }, new[] { 2000, 2000 }, new[] { 2000 }
            };

            for (int level = 3; level <= 11; level++)
            {
                TechProto tech = LDB.techs.Select(2900 + level);
                tech.Name = Text("Motor de impulso " + level);
                tech.Level = level;
                tech.MaxLevel = level == 11 ? 10000 : level;
                tech.PreTechs = new[] { 2899 + level };

                // Adds one extra prerequisite for some levels. Level 8 adds none here and gets its
                // own from the warp template, and any other level not listed adds none.
                int extra;
                switch (level)
                {
                    case 3: extra = 1124; break;
                    case 4: extra = JoseRoot13; break;
                    case 5: extra = Research; break;
                    case 6:
                    case 7: extra = 1312; break;
                    case 9:
                    case 10: extra = 1705; break;
                    case 11: extra = 1507; break;
                    default: extra = 0; break;
                }
                if (extra > 0) tech.PreTechs = tech.PreTechs.Concat(new[] { extra }).ToArray();
                // Level 8 inherits the warp template's explicit prerequisites except stages
                // 2901–2906, so it does not depend on a drive stage that now comes after it.
                if (level == 8) tech.PreTechs = tech.PreTechs.Concat(((int[])warpTemplate["PreTechs"] ?? new int[0]).Where(id => id < 2901 || id > 2906)).Distinct().ToArray();
                tech.PreTechsImplicit = level == 8 ? ((int[])warpTemplate["PreTechsImplicit"] ?? new int[0]).Where(id => id < 2901 || id > 2906).ToArray() : new int[0];
                tech.PreTechsMax = false;
                tech.PreItem = level == 8 ? (int[])((int[])warpTemplate["PreItem"] ?? new int[0]).Clone() : new int[0];

                tech.Items = costItems[level - 3];
                tech.ItemPoints = costPoints[level - 3];
                // Only level 11 gets its own hash values and level coefficients, because it is the
                // repeatable stage whose cost changes with its level.
                tech.HashNeeded = level == 11 ? 7956 : 3600;
                tech.LevelCoef1 = level == 11 ? -792 : 0;
                tech.LevelCoef2 = level == 11 ? 36 : 0;
                // Copies the cost into the property override arrays as separate arrays, so later
                // edits to Items or ItemPoints do not change them.
                tech.PropertyOverrideItems = (int[])tech.Items.Clone();
                tech.PropertyItemCounts = (int[])tech.ItemPoints.Clone();
                tech.PropertyOverrideItemArray = new IDCNT[0];
                tech.Published = true;
                tech.IsHiddenTech = false;
                tech.IsLabTech = true;
                tech.Position = new Vector2(origin.x + 4 * (level - 3), origin.y);
                tech.UnlockRecipes = new int[0];

                // Levels 3–7 get function 11: value 1000 at level 3 and 2000 at levels 4–7. Level
                // 8 copies the warp template's functions and values. Levels 9–11 get function 27
                // with value 3.
                if (level < 8)
                {
                    tech.UnlockFunctions = new[] { 11 };
                    tech.UnlockValues = new[] { level == 3 ? 1000d : 2000d };
                }
                else if (level == 8)
                {
                    tech.UnlockFunctions = (int[])functions.Clone();
                    tech.UnlockValues = (double[])values.Clone();
                }
                else
                {
                    tech.UnlockFunctions = new[] { 27 };
                    tech.UnlockValues = new[] { 3d };
                }

                tech.AddItems = new int[0];
                tech.AddItemCounts = new int[0];
                tech.IconPath = level < 8 ? LDB.techs.Select(2903).IconPath : (string)warpTemplate["IconPath"];

                string description;
                if (level < 8)
                    description = "Aumenta el crucero normal en " + (level == 3 ? 1000 : 2000) + " m/s. Máximo de esta etapa: " + (level == 3 ? 2000 : 2000 * (level - 2)) + " m/s. No desbloquea warp.";
                else if (level == 8)
                    description = "Desbloquea la distorsión del mecha con las funciones originales de Genesis. Coste: 2000 matrices naranjas y 2000 rosas.";
                else if (level == 11)
                    description = "Aumenta la velocidad warp en 3 AU/s por nivel. Empieza con 2000 matrices blancas y su coste crece; el crucero permanece limitado a 10000 m/s.";
                else
                    description = "Aumenta la velocidad warp en 3 AU/s. El crucero no supera 10000 m/s.";
                tech.Desc = Text(description);
                tech.Conclusion = tech.Desc;
                tech.postTechArray = null;
            }
            // Runs only after all nine stages 3–11 have been rewritten.
            ApplyDrive31();
        }

        /// <summary>
        /// A stage counts as completed when it is unlocked, or when its current level is past the
        /// proto's Level. If the proto is not found, only the unlocked flag counts.
        /// </summary>
        private static bool CompletedDrive20(Dictionary<int, TechState> states, int id)
        {
            TechProto proto = LDB.techs.Select(id);
            TechState state;
            return states.TryGetValue(id, out state) && (state.unlocked || proto != null && state.curLevel > proto.Level);
        }

        /// <summary>
        /// Builds a fresh state for stage 2900+level. When a previous state is given, it keeps that
        /// state's unlockTick and carries its progress over as a fraction. For example, 1800 of
        /// 3600 hashes on the old state becomes 3600 of 7200 on the new one. The fraction is
        /// clamped to the range 0–1.
        /// </summary>
        private static TechState DriveState20(int level, bool completed, TechState? previous = null)
        {
            TechProto proto = LDB.techs.Select(2900 + level);
            TechState state = new TechState(completed, level, proto.MaxLevel, 0L, proto.GetHashNeeded(level), 0);
            // Points per hash are set only when the first cost item is 6006. In costItems only
            // level 11 has that.
            state.uPointPerHash = proto.Items.Length != 0 && proto.Items[0] == 6006 ? proto.ItemPoints[0] : 0;
            if (previous.HasValue)
            {
                TechState old = previous.Value;
                state.unlockTick = old.unlockTick;
                if (!completed && old.hashNeeded > 0L)
                    state.hashUploaded = (long)(Math.Max(0d, Math.Min(1d, (double)old.hashUploaded / old.hashNeeded)) * state.hashNeeded);
            }
            // A completed stage is always marked as fully uploaded, whatever progress was carried
            // over.
            if (completed) state.hashUploaded = state.hashNeeded;
            return state;
        }

        /// <summary>
        /// Builds the state of the repeatable stage 2911 with its level clamped to 11–10000 and
        /// hashNeeded taken for that level. It keeps the source's progress fraction, so a default
        /// source (hashNeeded 0) leaves no progress.
        /// </summary>
        private static TechState RepeatState20(TechState source, int current)
        {
            TechState state = DriveState20(11, false);
            state.curLevel = Math.Min(10000, Math.Max(11, current));
            state.hashNeeded = LDB.techs.Select(2911).GetHashNeeded(state.curLevel);
            state.unlockTick = source.unlockTick;
            if (source.hashNeeded > 0L)
                state.hashUploaded = (long)(Math.Max(0d, Math.Min(1d, (double)source.hashUploaded / source.hashNeeded)) * state.hashNeeded);
            return state;
        }

        internal static void SyncDriveStates20(GameHistoryData history, Mecha mecha)
        {
            if (history == null || mecha == null) return;
            if (history.HasFeatureKey(DriveMigration20))
            {
                mecha.maxSailSpeed = CruiseFromHistory20(history);
                return;
            }

            // Takes a snapshot first because the loops below overwrite history.techStates while
            // later steps still need the old values.
            Dictionary<int, TechState> old = new Dictionary<int, TechState>(history.techStates);
            // An ID counts as done when it is unlocked or its level is past the level implied by
            // the ID. For example, 2906 is done once curLevel > 6.
            Func<int, bool> done = id =>
            {
                TechState state;
                return old.TryGetValue(id, out state) && (state.unlocked || state.curLevel > id - 2900);
            };
            bool from19 = history.HasFeatureKey(PreviousDriveMigration19);
            bool from18 = !from19 && history.HasFeatureKey(PreviousDriveMigration18);
            TechState probe;
            // A save with neither key counts as version17 when 2910 already has MaxLevel 10000.
            // This changes which old IDs feed levels 4–7 and the repeatable stage.
            bool version17 = !from19 && !from18 && old.TryGetValue(2910, out probe) && probe.maxLevel == 10000;

            if (from19 || from18)
            {
                for (int level = 3; level <= 10; level++)
                {
                    TechState previous;
                    history.techStates[2900 + level] = DriveState20(level, done(2900 + level), old.TryGetValue(2900 + level, out previous) ? previous : (TechState?)null);
                }
                TechState repeat;
                if (from19)
                {
                    old.TryGetValue(2910, out repeat);
                    // When 2910 is done, its progress moves to 2911 at level max(11, its
                    // curLevel). Otherwise 2911 starts fresh.
                    history.techStates[2911] = done(2910) ? RepeatState20(repeat, Math.Max(11, repeat.curLevel)) : DriveState20(11, false);
                }
                else if (old.TryGetValue(2911, out repeat)) history.techStates[2911] = RepeatState20(repeat, repeat.curLevel);
                else history.techStates[2911] = DriveState20(11, false);
            }
            else
            {
                // Under version17, levels 4–7 are completed by count, not by ID. If two of
                // 2907–2910 are done, levels 4 and 5 are marked complete.
                int legacyStages = version17 ? Enumerable.Range(2907, 4).Count(id => done(id)) : 0;
                for (int level = 3; level <= 10; level++)
                {
                    int source;
                    bool completed;
                    if (level == 3) { source = 2903; completed = done(2903); }
                    else if (level < 8) { source = version17 ? level + 2903 : 0; completed = level - 4 < legacyStages; }
                    else if (level == 8) { source = 2904; completed = done(2904) || mecha.thrusterLevel >= 3; }
                    else if (level == 9) { source = 2905; completed = done(2905); }
                    else { source = 2906; completed = done(2906); }
                    TechState previous;
                    history.techStates[2900 + level] = DriveState20(level, completed, source > 0 && old.TryGetValue(source, out previous) ? previous : (TechState?)null);
                }
                TechState last;
                old.TryGetValue(2906, out last);
                // The repeatable stage's level comes from 2906's old level. For example, curLevel
                // 9 gives 11 + 2 = 13. Under version17 it stays at 11.
                int current = 11 + (version17 ? 0 : Math.Max(0, last.curLevel - 7));
                // Progress is carried into 2911 only when 2906 is done but not unlocked. Otherwise
                // a default state is passed, which carries no progress.
                TechState repeatSource = done(2906) && !last.unlocked ? last : default(TechState);
                history.techStates[2911] = RepeatState20(repeatSource, current);
            }

            mecha.maxSailSpeed = CruiseFromHistory20(history);
            if (history.techQueue != null)
            {
                // Remaps queued research to the new IDs, drops empty slots, and then removes
                // stages 2903–2910 that are already completed.
                int[] queue = history.techQueue.Where(id => id != 0).Select(id =>
                {
                    if (from19) return id == 2910 && done(2910) ? 2911 : id;
                    if (from18) return id;
                    switch (id)
                    {
                        case 2904: return 2908;
                        case 2905: return 2909;
                        case 2906: return done(2906) ? 2911 : 2910;
                        // Under version17, the old IDs 2907–2910 move down by three to 2904–2907.
                        default: return version17 && id >= 2907 && id <= 2910 ? id - 3 : id;
                    }
                }).Where(id => id < 2903 || id > 2910 || !CompletedDrive20(history.techStates, id)).ToArray();
                // The fixed-size queue is cleared and refilled. If the mapped list is longer than
                // the array, the extra entries are lost.
                Array.Clear(history.techQueue, 0, history.techQueue.Length);
                Array.Copy(queue, history.techQueue, Math.Min(queue.Length, history.techQueue.Length));
                // The currentTech setter is not public, so it is reached through reflection to set
                // the current research to 0.
                typeof(GameHistoryData).GetProperty("currentTech", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .GetSetMethod(true).Invoke(history, new object[] { 0 });
            }
            // Registered last, so a conversion that stops before this point runs again on the next
            // load.
            history.RegFeatureKey(DriveMigration20);
        }

        /// <summary>
        /// Throws unless stages 3–5 each unlock only function 11 with value 1000, tech 2906 is
        /// visible and unlocks function 4, and 2909 has MaxLevel 10000.
        /// </summary>
        private void ValidateDrive20()
        {
            for (int level = 3; level <= 5; level++)
            {
                TechProto tech = LDB.techs.Select(2900 + level);
                if (!tech.UnlockFunctions.SequenceEqual(new[] { 11 }) || !tech.UnlockValues.SequenceEqual(new[] { 1000d }))
                    throw new InvalidOperationException("Astral31: crucero sobrescrito");
            }
            TechProto warp = LDB.techs.Select(2906);
            if (warp.IsHiddenTech || !warp.UnlockFunctions.Contains(4) || LDB.techs.Select(2909).MaxLevel != 10000)
                throw new InvalidOperationException("Astral31: rama warp inválida");
        }

        /// <summary>
        /// Cruise speed from completed stages: 1000 by default, 2000 if 2902 is done, plus 1000 for
        /// each of 2903–2905 done, capped at 5000. With all four done, this gives 2000 + 3000 =
        /// 5000.
        /// </summary>
        internal static float CruiseFromHistory20(GameHistoryData history)
        {
            float cruise = CompletedDrive20(history.techStates, 2902) ? 2000 : 1000;
            for (int level = 3; level <= 5; level++)
                if (CompletedDrive20(history.techStates, 2900 + level)) cruise += 1000f;
            return Math.Min(5000f, cruise);
        }

        /// <summary>
        /// Scales each matching tech once: techs already in ResearchBalance34B.Baselines are
        /// skipped, so repeated calls do not multiply costs again. Tech 1996 and hidden,
        /// unpublished, non-lab or cost-free techs are left alone.
        /// </summary>
        private void ApplyResearchBalance34B()
        {
            foreach (TechProto tech in LDB.techs.dataArray.Where(t => IsJoseTech15(t.ID) && t.ID != 1996 && t.Published && !t.IsHiddenTech && t.IsLabTech && t.Items != null && t.Items.Length != 0))
            {
                if (ResearchBalance34B.Baselines.ContainsKey(tech.ID)) continue;
                // Turns per-hash points into total item counts: HashNeeded × points / 3600. For
                // example, 7200 hashes at 200 points gives 400 items. Checked arithmetic throws on
                // int overflow.
                int[] counts = tech.ItemPoints.Select(n => checked((int)(tech.HashNeeded * n / 3600L))).ToArray();
                // A count of zero or less, for example from truncation when HashNeeded × points is
                // under 3600, stops the run with an error.
                if (counts.Any(n => n <= 0)) throw new InvalidOperationException("Astral34B: coste inválido " + tech.ID);
                int factor = ResearchBalance34B.Multiplier(tech.Items);
                long oldHashes = tech.HashNeeded;
                int[] scaled = counts.Select(n => checked(n * factor)).ToArray();
                ResearchBalance34B.Configure(tech, scaled);
                // The hash count is read after Configure, so NewHashes records the value Configure
                // set.
                ResearchBalance34B.Baselines[tech.ID] = new ResearchBalance34B.Baseline { OldHashes = oldHashes, NewHashes = tech.HashNeeded, CostMultiplier = factor };
                tech.PropertyOverrideItems = (int[])tech.Items.Clone();
                tech.PropertyItemCounts = (int[])scaled.Clone();
                tech.PropertyOverrideItemArray = new IDCNT[0];

                string cost = "Coste total: " + string.Join(" + ", scaled.Zip(tech.Items, (n, id) => n + " " + Localization.Translate(LDB.items.Select(id).Name)))
                    + ". Investigación: " + tech.HashNeeded + " hashes.";
                string description = Localization.Translate(tech.Desc);
                // Removes any earlier " Coste total:" suffix before adding the new one, so the
                // cost text does not pile up.
                int cut = description.IndexOf(" Coste total:", StringComparison.Ordinal);
                if (cut >= 0) description = description.Substring(0, cut);
                tech.Desc = Text(description + " " + cost);
                tech.Conclusion = tech.Desc;
                Logger.LogInfo("ASTRAL34B RESEARCH | id=" + tech.ID + " multiplier=" + factor + " counts=" + string.Join(",", scaled)
                    + " hashes=" + oldHashes + "->" + tech.HashNeeded + " points=" + string.Join(",", tech.ItemPoints));
            }
        }
    }
}
