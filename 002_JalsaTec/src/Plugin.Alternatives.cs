/*
 * Edits the game's tech and recipe tables (LDB) and patches saved research history to match.
 * Register methods add new techs or recipes and throw if an ID is already in use. Apply and Polish
 * methods rewrite existing protos: prerequisites, costs, names and unlock lists. Sync methods
 * adjust a GameHistoryData on the host so saved unlocks and hash progress match the rewritten
 * protos. RecipeOwners maps a recipe to the one tech allowed to list it, and RetiredRecipes holds
 * recipes to drop; ApplyScience33 filters using whatever both hold at the moment it runs.
 */
using BepInEx;
using CommonAPI;
using crecheng.DSPModSave;
using HarmonyLib;
using NebulaAPI.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JalsaTec
{
    public sealed partial class Plugin : BaseUnityPlugin, IModCanSave, IMultiplayerModWithSettings
    {
        /// <summary>
        /// Redirects every prerequisite on 1203 or 1987 to PrecisionTech for techs below 2000,
        /// skipping those three. Distinct merges the duplicates this creates, so PreTechs {1203,
        /// 1987, 1101} becomes {PrecisionTech, 1101}. A null list is treated as empty and written
        /// back as an empty array.
        /// </summary>
        private void PolishTree37C()
        {
            foreach (TechProto t in LDB.techs.dataArray.Where(t => t.ID < 2000 && t.ID != 1203 && t.ID != 1987 && t.ID != PrecisionTech))
            {
                t.PreTechs = (t.PreTechs ?? new int[0]).Select(id => id == 1203 || id == 1987 ? PrecisionTech : id).Distinct().ToArray();
                t.PreTechsImplicit = (t.PreTechsImplicit ?? new int[0]).Select(id => id == 1203 || id == 1987 ? PrecisionTech : id).Distinct().ToArray();
            }
            // The repositioned techs are placed at offsets from anchor techs, so they follow those
            // anchors if the anchors move.
            TechProto precision = LDB.techs.Select(PrecisionTech), lab = LDB.techs.Select(1901);
            LDB.techs.Select(1202).Position = LDB.techs.Select(Research).Position + new Vector2(4f, 4f);
            lab.Position = LDB.techs.Select(1995).Position + new Vector2(4f, 2f);
            LDB.techs.Select(1902).Position = precision.Position + new Vector2(4f, 2f);
            // Clears every tech's cached successor array, so no successor list built before the
            // prerequisite rewrite is left in place.
            foreach (TechProto t in LDB.techs.dataArray) t.postTechArray = null;
        }

        /// <summary>
        /// Runs only on the host, or in a game without a client role; clients return without
        /// changing anything.
        /// </summary>
        internal static void SyncRelease37C(GameHistoryData history)
        {
            if (history == null || DifficultyNetwork29B.IsClient) return;
            // If any one of the three merged techs is unlocked, all three are unlocked along with
            // PrecisionTech's recipes. Each unlock is guarded, so already-owned entries are not
            // unlocked again.
            if (new[] { PrecisionTech, 1203, 1987 }.Any(history.TechUnlocked))
            {
                foreach (int replica in new[] { PrecisionTech, 1203, 1987 })
                    if (!history.TechUnlocked(replica)) history.UnlockTechUnlimited(replica, true);
                foreach (int recipe in LDB.techs.Select(PrecisionTech).UnlockRecipes)
                    if (!history.RecipeUnlocked(recipe)) history.UnlockRecipe(recipe);
            }
            // Saved progress on an unfinished PrecisionTech or 1967 is fitted to the current cost.
            // For example, 150000 uploaded against a new need of 120000 is cut to 120000, and a
            // negative value becomes 0. Techs that are already unlocked or absent from the save
            // keep their state.
            foreach (int id in new[] { PrecisionTech, 1967 })
            {
                TechState state;
                TechProto proto = LDB.techs.Select(id);
                if (proto != null && history.techStates.TryGetValue(id, out state) && !state.unlocked && state.hashNeeded != proto.HashNeeded)
                { state.hashUploaded = Math.Min(Math.Max(0L, state.hashUploaded), proto.HashNeeded); state.hashNeeded = proto.HashNeeded; history.techStates[id] = state; }
            }
        }

        /// <summary>
        /// Both ID ranges are inclusive.
        /// </summary>
        private static bool IsJoseTech15(int id) => (id >= JoseRoot13 && id <= 1987) || (id >= PrecisionTech && id <= EquipmentTech);

        /// <summary>
        /// Depth-first search over explicit and implicit prerequisites, using a stack instead of
        /// recursion. The seen set stops cycles from looping forever, and IDs with no proto are
        /// skipped. It returns true on the first prerequisite equal to ancestor. When descendant
        /// equals ancestor, it returns true only if that tech reaches itself through a cycle.
        /// </summary>
        private static bool DependsOn15(int descendant, int ancestor)
        {
            Stack<int> pending = new Stack<int>(); HashSet<int> seen = new HashSet<int>();
            pending.Push(descendant);
            while (pending.Count > 0)
            {
                int id = pending.Pop(); if (!seen.Add(id)) continue;
                TechProto proto = LDB.techs.Select(id); if (proto == null) continue;
                foreach (int predecessor in (proto.PreTechs ?? new int[0]).Concat(proto.PreTechsImplicit ?? new int[0]))
                    { if (predecessor == ancestor) return true; pending.Push(predecessor); }
            }
            return false;
        }

        /// <summary>
        /// Adds tier techs 1965 and 1966. Both require StellarTech and cost Matrix plus 6005.
        /// ApplyAlternatives15 makes them owners of several Pro recipes.
        /// </summary>
        private void RegisterTierResearch15()
        {
            foreach (int id in new[] { 1965, 1966 })
            {
                if (LDB.techs.Exist(id)) throw new InvalidOperationException("JOSE15: ID tecnológico ocupado " + id);
                RegisterTech(id, id == 1965 ? "Electrónica estelar Pro" : "Logística cuántica Pro", new[] { StellarTech }, new[] { Matrix, 6005 }, new int[0]);
            }
        }

        /// <summary>
        /// Row i of each local array belongs to alternative i: ingredient IDs, ingredient counts,
        /// output count and time. Every array must have at least BaseAlternatives.Length entries,
        /// and each ingredient row is as long as its count row.
        /// </summary>
        private void ApplyAlternatives15()
        {
            int[][] replacements = {
                new[] {1012, HorizonOre, Aurorite}, new[] {1013, NeutronOre, Aurorite},
                new[] {1011, NeutronOre, Mineral}, new[] {1015, HorizonOre, Mineral},
                new[] {1106, 1117, HorizonOre, 8256}, new[] {8279, 1123, 1120}, new[] {1014, 8278, 8262},
                new[] {1016, 8279, 1123, 8260}, new[] {7504, 1106, 8278, 8279, Alloy}, new[] {1208, 8279, Alloy},
                new[] {6005, 8278, 8279, 8266}
            };
            int[][] halfCounts = { new[] {1, 1, 1}, new[] {1, 1, 1}, new[] {1, 1, 1}, new[] {1, 1, 1}, new[] {3, 1, 1, 1},
                new[] {4, 2, 12}, new[] {1, 1, 1}, new[] {6, 1, 2, 1}, new[] {1, 1, 1, 1, 1}, new[] {2, 1, 1},
                new[] {1, 1, 1, 1} };
            int[] basicOutputs = { 16, 16, 16, 8, 8, 8, 8, 6, 16, 4, 64 };
            int[] basicTimeUnits = { 120, 120, 240, 120, 240, 480, 60, 360, 120, 30, 1200 };
            for (int i = 0; i < BaseAlternatives.Length; i++)
            {
                RecipeProto normal = LDB.recipes.Select(BaseAlternatives[i]), advanced = LDB.recipes.Select(RareAlternatives[i]), pro = stellarRecipes[i];
                normal.Name = Text(AlternativeNames[i] + " — Normal"); advanced.Name = Text(AlternativeNames[i] + " — Advanced");
                // Cloning gives the advanced recipe its own array before its first output count is
                // doubled.
                advanced.ResultCounts = (int[])advanced.ResultCounts.Clone(); advanced.ResultCounts[0] *= 2;
                advanced.Description = Text("Ruta avanzada con ingredientes alternativos de Genesis. El marcador celeste identifica esta receta.");
                pro.Name = Text(AlternativeNames[i] + " — Pro"); pro.Type = advanced.Type; pro.Items = replacements[i];
                pro.ItemCounts = halfCounts[i]; pro.Results = (int[])advanced.Results.Clone();
                // Pro recipes start from the advanced recipe's doubled results, then replace the
                // first count. For i = 9 this gives 4 units in 30 time units.
                pro.ResultCounts = (int[])advanced.ResultCounts.Clone(); pro.ResultCounts[0] = basicOutputs[i];
                pro.TimeSpend = basicTimeUnits[i]; pro.Handcraft = advanced.Handcraft; pro.Explicit = true; pro.NonProductive = advanced.NonProductive;
                pro.IconPath = normal.IconPath;
                // PowerFactor is read and written through reflection, so the Pro recipe draws the
                // same power factor as the advanced one.
                FieldInfo power = typeof(RecipeProto).GetField("PowerFactor"); power.SetValue(pro, power.GetValue(advanced));
                // Indices 0–3 get the raw-ore text, index 9 gets the photon text, and all others
                // get the generic text.
                pro.Description = Text(i < 4 ? "Ruta Pro de tres minerales crudos: uno raro, uno estelar y uno local. Produce 16 unidades por lote." : (i == 9 ? "Conversión Pro rápida: 2 fotones producen 4 unidades, igual rendimiento por fotón que la avanzada; añade neutronita refinada y aleación auronebulítica." : "Ruta Pro José: consulta los ingredientes, cantidades y tiempo mostrados. La receta sustituye componentes por materiales José."));
                // Indices 0–5 belong to tech 1994, indices 6–8 to 1965, and indices 9–10 to 1966.
                // The owner-filter pass strips these recipes from any other tech.
                RecipeOwners[pro.ID] = i < 6 ? 1994 : (i < 9 ? 1965 : 1966);
            }
        }

        /// <summary>
        /// Grants recipe 116 to saves that already have 1202, because ApplyScience33 moves that
        /// recipe from 1417 to 1202.
        /// </summary>
        private static void SyncIndustry33(GameHistoryData history) { if (history != null && history.TechUnlocked(1202) && !history.RecipeUnlocked(116)) history.UnlockRecipe(116); }

        private void ApplyRecipes33()
        {
            // Replaces the ingredient lists and counts of recipes 9267 and 9312, then updates
            // their descriptions to name the new inputs.
            ChangeRecipe(9267, new[] { 8259, NebCon29, 6207 }, new[] { 1, 1, 1 }, 0);
            LDB.recipes.Select(9267).Description = Text("Resonador con bobina aurítica, concentrado de nebulita y azufre natural. No requiere aditivo sulfurado.");
            ChangeRecipe(9312, new[] { Glass29, Alloy, 1302 }, new[] { 2, 1, 1 }, 0);
            LDB.recipes.Select(9312).Description = Text("Sustrato de vidrio fotoconductor, aleación auronebulítica y componentes microcristalinos. No necesita vidrio de titanio.");
        }

        /// <summary>
        /// y is the base vertical layout coordinate. The later industry techs sit 6 units lower.
        /// </summary>
        private void ApplyScience33(float y)
        {
            ConfigureTech14(1992, "Óptica y gravitación", new[] { JoseRoot13, 1970, 1111 }, new[] { Photon }, new[] { 60 }, new[] { 9261, 9262, 9265, 9266, 9267, 9268, 9269, 9271 }, 29f, y, "Amplía la industria óptica y desbloquea ciencia gravitónica. El resonador usa azufre natural, no una investigación química roja.");
            ConfigureTech14(Research, "Convergencia multicolor", new[] { 1992, 1311 }, new[] { Photon, Gravity }, new[] { 60, 100 }, new[] { 9312, 9254 }, 35f, y, "Combina fotónica y gravitónica con sustratos de silicio y vidrio fotoconductor. No exige matriz amarilla ni vidrio de titanio.");
            NativeScience29(1602, new[] { Photon, 6002 }, new[] { 60, 60 }, new[] { 1601, 1971 }, new int[0]); NativeScience29(1202, new[] { Gravity, 6278 }, new[] { 120, 100 }, new[] { 1201, 1401, 1972, 1992 }, new[] { 1942 });
            // Adds 116 to 1202 and records 1202 as its owner. The final filter keeps it only
            // there, and 1417 also drops it explicitly below.
            TechProto standard = LDB.techs.Select(1202); standard.UnlockRecipes = standard.UnlockRecipes.Concat(new[] { 116 }).Distinct().ToArray(); RecipeOwners[116] = 1202;
            standard.Desc = Text("Fabricación estándar de nivel III: ensamblador y horno. Coste total: 120 matrices gravitónicas y 100 naranjas.");
            standard.Conclusion = standard.Desc; LDB.techs.Select(1417).UnlockRecipes = LDB.techs.Select(1417).UnlockRecipes.Where(id => id != 116).ToArray();
            LDB.techs.Select(1417).Name = Text("Metalurgia del niobio"); LDB.techs.Select(1417).Desc = Text("Conserva el desbloqueo de niobio y los requisitos originales. El horno estándar se investiga en fabricación estándar.");
            LDB.techs.Select(1417).Conclusion = LDB.techs.Select(1417).Desc;
            nativeItemOverrides13[2315] = 1202;
            NativeScience29(1603, new[] { Gravity, 6278 }, new[] { 120, 100 }, null, null);
            // 1603 keeps its existing prerequisites and gains 1992. Distinct avoids a duplicate if
            // 1992 is already present.
            TechProto chip = LDB.techs.Select(1603); chip.PreTechs = chip.PreTechs.Concat(new[] { 1992 }).Distinct().ToArray();
            ConfigureTech14(1995, "Industria nebulítica", new[] { 1985, 1981, 1202, 1603 }, new[] { CyberMatrix29B, 6004 }, new[] { 150, 120 }, new[] { 9280, 9281, 9283 }, 65f, y + 6f, "Nivel IV de ensambladores, hornos y cintas. Recompensa industrial de la ciencia cibernética; requiere fabricar sus matrices y alcanzar la etapa morada.");
            ConfigureTech14(PrecisionTech, "Fabricación de precisión estelar", new[] { 1969, 1995, 1943 }, new[] { OverchargedGravity25, 6005 }, new[] { 80, 80 }, new[] { 9282, 9284 }, 89f, y + 6f, "Nivel V de hornos y cintas, con matriz de confinamiento estelar y verde. El ensamblador preciso se investiga en su tecnología de fabricación.");
            NativeScience29(1203, new[] { OverchargedGravity25, 6005 }, new[] { 80, 80 }, new[] { PrecisionTech }, new int[0]);
            TechProto precision = LDB.techs.Select(1987); precision.Items = new[] { OverchargedGravity25, 6005 }; precision.ItemPoints = new[] { 100, 100 };
            // The property override arrays are cloned from the new costs so they do not alias
            // Items and ItemPoints. The override IDCNT array is emptied.
            precision.PropertyOverrideItems = (int[])precision.Items.Clone(); precision.PropertyItemCounts = (int[])precision.ItemPoints.Clone(); precision.PropertyOverrideItemArray = new IDCNT[0];
            TechProto optics = LDB.techs.Select(1968); optics.Items = new[] { EclipsedPhoton25, 6005 }; optics.ItemPoints = new[] { 100, 40 };
            optics.PropertyOverrideItems = (int[])optics.Items.Clone(); optics.PropertyItemCounts = (int[])optics.ItemPoints.Clone(); optics.PropertyOverrideItemArray = new IDCNT[0];
            TechProto confinement = LDB.techs.Select(1969); confinement.Desc = Text("Desbloquea la matriz de confinamiento estelar, además de gases nobles y estructuras neutrónicas. Requiere explorar otros sistemas.");
            confinement.Conclusion = confinement.Desc; LDB.techs.Select(1985).Desc = Text("Desbloquea la matriz cibernética. Su producción permite investigar industria nebulítica de nivel IV y después avanzar hacia ciencia mercurial.");
            LDB.techs.Select(1985).Conclusion = LDB.techs.Select(1985).Desc;
            // Last pass over every tech. It removes retired recipes and any recipe whose recorded
            // owner is a different tech. Recipes with no owner entry stay wherever they are
            // listed.
            foreach (TechProto tech in LDB.techs.dataArray) tech.UnlockRecipes = (tech.UnlockRecipes ?? new int[0]).Where(id => !RetiredRecipes.Contains(id) && (!RecipeOwners.ContainsKey(id) || RecipeOwners[id] == tech.ID)).ToArray();
        }

        private void RegisterRelease40()
        {
            // Throws before adding anything if recipe ID ResonatorAdvanced40 is taken, so a
            // collision never overwrites an existing recipe.
            if (LDB.recipes.Exist(ResonatorAdvanced40)) throw new InvalidOperationException("Astral 0.40: occupied recipe 9455");
            AddRecipe(ResonatorAdvanced40, "Gravitonic Resonator — Advanced", 815, 9, false, new[] { ThermalGlass31, Electro31, GeCircuit31 }, new[] { 2, 1, 1 }, 8264, 10, 960);
            // Takes the last entry of recipes as the proto AddRecipe just created. It starts with
            // grid index 0, and ApplyRelease40 may later give it the basic recipe's slot.
            RecipeProto advanced = recipes.Last(); advanced.GridIndex = 0; advanced.Explicit = true; RecipeOwners[advanced.ID] = 1986;
            RecipeBadges.Register(advanced.ID, false);
        }


        /// <summary>
        /// Throws if either the tech or the recipe is missing. Distinct keeps the unlock list free
        /// of duplicates if this runs again.
        /// </summary>
        private void BindResonatorResearch40()
        {
            TechProto research = LDB.techs.Select(1986);
            if (research == null || LDB.recipes.Select(ResonatorAdvanced40) == null) throw new InvalidOperationException("Astral: Advanced resonator recipe/research missing during progression setup");
            research.UnlockRecipes = (research.UnlockRecipes ?? new int[0]).Concat(new[] { ResonatorAdvanced40 }).Distinct().ToArray();
            RecipeOwners[ResonatorAdvanced40] = research.ID;
        }

        private void ApplyRelease40()
        {
            RecipeProto basic = LDB.recipes.Select(9368), advanced = LDB.recipes.Select(ResonatorAdvanced40);
            // The advanced recipe takes the basic recipe's grid slot only when it has none and the
            // basic one has one. The basic recipe then loses its slot and is retired.
            if (advanced.GridIndex <= 0 && basic.GridIndex > 0) advanced.GridIndex = basic.GridIndex;
            basic.GridIndex = 0; RetiredRecipes.Add(9368);
            // Every unlock reference to 9368 now points to the advanced resonator. Distinct
            // collapses the entry if a tech listed both.
            foreach (TechProto tech in LDB.techs.dataArray) tech.UnlockRecipes = (tech.UnlockRecipes ?? new int[0]).Select(id => id == 9368 ? ResonatorAdvanced40 : id).Distinct().ToArray();
            RecipeOwners[ResonatorAdvanced40] = 1986;
            advanced.preTech = LDB.techs.Select(1986);
            // Checks that recipe 92 produces item 2003 before changing its time to 600, and throws
            // otherwise. Its execution time is then resynced.
            RecipeProto belt = LDB.recipes.Select(92); if (belt == null || !(belt.Results ?? new int[0]).Contains(2003)) throw new InvalidOperationException("Astral: Standard Conveyor Belt recipe 92/output 2003 mismatch"); belt.TimeSpend = 600; Difficulty29B.SyncExecutionTime(belt);
            TechProto standard = LDB.techs.Select(1202); ResearchPacing40.Configure(standard);
            // After the recipe changes, cached statistics relations are invalidated and recipe-use
            // data is rebuilt.
            Difficulty29B.SyncExecutionTime(advanced); StatisticsRelations40.Invalidate(); RecipeUses11e.Rebuild();
        }

        private void RegisterReplicator42()
        {
            foreach (int id in new[] { 2930, 2931 })
            {
                if (LDB.techs.Exist(id)) throw new InvalidOperationException("Astral: occupied research ID " + id);
                RegisterTech(id, "Replicator Optimization " + (id == 2930 ? "I" : "II"), new[] { JoseRoot13 }, id == 2930 ? new[] { Matrix, CyberMatrix29B } : new[] { EclipsedPhoton25, CyberMatrix29B, OverchargedGravity25 }, new int[0]);
            }
        }

    }
}
