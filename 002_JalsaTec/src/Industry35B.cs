/*
 * Tunes assembler prefabs and gives mod buildings a fixed maximum health, then pushes both onto
 * buildings already placed in loaded factories. Configure writes speeds, recipe types and health
 * into the item and model protos and records each health value in Health. RefreshExisting reads
 * those prefab speeds and the Health table, so it only has effect after Configure has run.
 * RefreshHealth rescales one entity's live combat stat to the recorded maximum.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalsaTec
{
    internal static class Industry35B
    {
        /// <summary>
        /// Midpoint written as a + (b - a) / 2 so large health values cannot overflow a + b;
        /// Mid(240000, 260000) is 250000.
        /// </summary>
        internal static int Mid(int a, int b) { return a + (b - a) / 2; }
        /// <summary>
        /// Item ID to the maximum health set by SetHealth; RefreshHealth skips any proto not listed
        /// here.
        /// </summary>
        internal static readonly Dictionary<int,int> Health = new Dictionary<int,int>();
        internal static void Configure()
        {
            LDB.items.Select(8284).prefabDesc.assemblerSpeed = 60000;
            LDB.items.Select(8285).prefabDesc.assemblerSpeed = 100000;
            LDB.items.Select(2309).prefabDesc.assemblerSpeed = 30000;
            LDB.items.Select(2317).prefabDesc.assemblerSpeed = 50000;
            LDB.items.Select(2310).prefabDesc.assemblerRecipeType = ERecipeType.Particle;
            LDB.items.Select(8285).prefabDesc.assemblerRecipeType = ERecipeType.Particle;
            LDB.items.Select(2317).prefabDesc.assemblerRecipeType = (ERecipeType)17;
            // Cleared so a repeated Configure rebuilds the table instead of keeping stale entries.
            Health.Clear();
            foreach (int[] line in Plugin.MachineLines.Take(2)) {
                // Each line holds tiers at indexes 0, 2 and 4 with in-between entries at 1 and 3.
                // A tier lacking a higher HpMax is placed 20000 above the previous one: with no
                // proto values the result is 240000, 250000, 260000, 270000, 280000.
                int mk1 = LDB.items.Select(line[0]).HpMax>0?LDB.items.Select(line[0]).HpMax:240000;
                int mk2 = LDB.items.Select(line[2]).HpMax>mk1?LDB.items.Select(line[2]).HpMax:mk1+20000;
                int mk3 = LDB.items.Select(line[4]).HpMax>mk2?LDB.items.Select(line[4]).HpMax:mk2+20000;
                int[] hp = {mk1, Mid(mk1,mk2), mk2, Mid(mk2,mk3), mk3};
                for(int i=0;i<line.Length;i++) SetHealth(line[i],hp[i]);
            }
            foreach(ItemProto i in LDB.items.dataArray.Where(i=>(i.ID>=8250 || i.ID==2902) && i.BuildMode>0 && i.ModelIndex>0 && !Plugin.RetiredItems.Contains(i.ID))) {
                // Machines already given tiered health by the loop above keep it.
                if(Health.ContainsKey(i.ID)) continue;
                // Falls back from the item's HpMax to the model's, then to 300000.
                ModelProto model=LDB.models.Select(i.ModelIndex); int hp=i.HpMax>0?i.HpMax:(model!=null&&model.HpMax>0?model.HpMax:300000);
                SetHealth(i.ID,hp);
            }
        }
        private static void SetHealth(int id,int hp)
        {
            ItemProto item=LDB.items.Select(id); item.HpMax=hp; ModelProto model=LDB.models.Select(item.ModelIndex); if(model!=null) model.HpMax=hp; Health[id]=hp;
        }
        internal static void RefreshHealth(PlanetFactory f, int e)
        {
            // Bails out unless the proto is in Health, the combat stat pool exists and the slot at
            // combatStatId really holds that stat.
            int hp; if(!Health.TryGetValue(f.entityPool[e].protoId,out hp)) return; DataPool<CombatStat> pool=GameMain.data?.spaceSector?.skillSystem?.combatStats; if(pool==null) return; int id=f.entityPool[e].combatStatId; if(id<=0||id>=pool.buffer.Length||pool.buffer[id].id!=id) return; int old=pool.buffer[id].hpMax; if(old==hp) return;
            // Current hp keeps its fraction of the maximum, computed in long to avoid overflow and
            // clamped to 0..hp; 120000 of 240000 becomes 125000 of 250000. With an old maximum of
            // zero the stat starts full.
            pool.buffer[id].hp=old>0?Math.Max(0,Math.Min(hp,(int)((long)pool.buffer[id].hp*hp/old))):hp; pool.buffer[id].hpMax=hp;
        }
        internal static void RefreshExisting()
        {
            if(GameMain.data?.factories==null) return;
            foreach(PlanetFactory f in GameMain.data.factories) { if(f?.factorySystem?.assemblerPool==null) continue; AssemblerComponent[] pool=f.factorySystem.assemblerPool;
                // Slot 0 is skipped, and slots whose id does not match their index or whose entity
                // index is out of range are treated as empty.
                for(int i=1;i<Math.Min(f.factorySystem.assemblerCursor,pool.Length);i++) { int e=pool[i].entityId; if(pool[i].id!=i||e<=0||e>=f.entityPool.Length) continue;
                    // Recipe type is taken again from the chosen recipe so assemblers keep
                    // matching any recipe type changed by Configure.
                    RecipeProto selected=pool[i].recipeId>0?LDB.recipes.Select(pool[i].recipeId):null; if(selected!=null) pool[i].recipeType=selected.Type;
                    int id=f.entityPool[e].protoId; if(id==8284||id==8285||id==2317||id==2309){pool[i].speed=LDB.items.Select(id).prefabDesc.assemblerSpeed;}
                }
                // Every live entity is checked; RefreshHealth ignores those without a recorded
                // health value.
                for(int i=1;i<f.entityCursor;i++) if(f.entityPool[i].id==i) RefreshHealth(f,i);
            }
        }
    }
}
