/*
 * Lengthens recipe craft times by how deep in the research tree each recipe is unlocked. A
 * recipe's stage is the highest matrix stage among the items of its unlocking tech and,
 * recursively, that tech's prerequisites. Seconds turns the stage into a minimum time, and certain
 * recipe ids get fixed overrides. Apply records each change in Changes, and later calls restore
 * the recorded ticks instead of recomputing, so repeated calls don't compound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace JalsaTec{
internal static class TrialTiming35{
 /// <summary>
 /// Keyed by recipe id; unlike Stages, it survives across Apply calls.
 /// </summary>
 internal static readonly Dictionary<int,Change> Changes=new Dictionary<int,Change>();
 internal sealed class Change{internal int Id,OldTicks,NewTicks,Stage;}
 private static readonly Dictionary<int,int> Stages=new Dictionary<int,int>();
 private static readonly HashSet<int> Protected=new HashSet<int>{1000,1001,1002,1005,1006,1007,1101,1102,1103,1104,1108,1109,1110,1114,1201,1202,1301,6202,6203,6001,6002,8250,8251,8254,8255,8256,8257,8260,8261,8267};
 /// <summary>
 /// Ids not listed, including every non-matrix item, give stage 0.
 /// </summary>
 internal static int MatrixStage(int id){switch(id){case 6001:return 0;case 6002:case 8267:return 1;case 6278:case 8268:return 2;case 6003:case 8252:case 8298:return 3;case 6004:case 8370:return 4;case 6279:return 5;case 6005:case 8299:return 6;case 6280:case 8282:return 7;case 6006:return 8;default:return 0;}}
 /// <summary>
 /// Results are cached in Stages. A tech reached again while it is still being resolved returns
 /// only its own item stage and is not cached, which breaks prerequisite cycles.
 /// </summary>
 private static int TechStage(int id,HashSet<int> visiting){
  int cached;if(Stages.TryGetValue(id,out cached))return cached;
  TechProto t=LDB.techs.Select(id);if(t==null)return 0;
  int itemStage=(t.Items??new int[0]).Select(MatrixStage).DefaultIfEmpty(0).Max();
  if(!visiting.Add(id))return itemStage;
  int prereq=(t.PreTechs??new int[0]).Concat(t.PreTechsImplicit??new int[0]).Select(p=>TechStage(p,visiting)).DefaultIfEmpty(0).Max();
  visiting.Remove(id);cached=Math.Max(itemStage,prereq);Stages[id]=cached;return cached;
 }
 /// <summary>
 /// Clamps the stage to 0 through 8 before the lookup, so stage 3 gives 8 seconds.
 /// </summary>
 internal static int Seconds(int stage){return new[]{0,3,4,8,12,18,25,40,60}[Math.Max(0,Math.Min(8,stage))];}
 internal static bool IsPro(RecipeProto r){return(r.ID>=9290&&r.ID<=9299)||r.ID==9432||r.ID==9308;}
 internal static bool IsAdvanced(RecipeProto r){return ((r.Name??"").IndexOf("Advanced",StringComparison.OrdinalIgnoreCase)>=0)||new[]{61,62,32,35,709,29,69,100,519,541,79,9301,9330,9366,9367,9368,9370,9371}.Contains(r.ID);}
 internal static void Apply(){
  Stages.Clear();
  Dictionary<int,int> unlockFor=new Dictionary<int,int>();
  // The first published, non-hidden tech in table order that unlocks a recipe is used for it.
  foreach(TechProto tech in LDB.techs.dataArray.Where(t=>t.Published&&!t.IsHiddenTech))
   foreach(int recipeId in tech.UnlockRecipes??new int[0])if(!unlockFor.ContainsKey(recipeId))unlockFor[recipeId]=tech.ID;
  HashSet<int> mineItems=new HashSet<int>((LDB.veins?.dataArray??new VeinProto[0]).Select(v=>v.MiningItem));
  foreach(RecipeProto r in LDB.recipes.dataArray){
   if(r.ID==Plugin.ResonatorAdvanced40)continue;
   // An already changed recipe gets its recorded ticks back without recomputation.
   Change frozen;if(Changes.TryGetValue(r.ID,out frozen)){r.TimeSpend=frozen.NewTicks;Difficulty29B.SyncExecutionTime(r);continue;}
   if(r.TimeSpend<1||r.Results==null||r.Results.Length==0||Plugin.RetiredRecipes.Contains(r.ID)||!Plugin.CatalogGrid21a(r.GridIndex)||r.Type==ERecipeType.Fractionate||(int)r.Type==14||(int)r.Type>=41)continue;
   // Recipes making matrix items keep their time; 6001 is checked on its own because its stage is
   // 0.
   int item=r.Results[0];if(MatrixStage(item)>0||item==6001)continue;
   ItemProto it=LDB.items.Select(item);if(it==null||it.BuildMode>0||it.AmmoType>0||it.BombType>0||it.CraftType>0||mineItems.Contains(item))continue;
   // Without an unlocking tech the recipe's preTech is used, or tech id 0 when there is none.
   int unlock;int effectiveTechId=unlockFor.TryGetValue(r.ID,out unlock)?unlock:(r.preTech==null?0:r.preTech.ID);int stage=Math.Max(TechStage(effectiveTechId,new HashSet<int>()),MatrixStage(item));
   bool pro=IsPro(r),advanced=IsAdvanced(r);
   // A protected result is retimed only by pro or advanced recipes.
   if(!pro&&!advanced&&Protected.Contains(item))continue;
   if(r.ID==53)stage=1;
   if(pro)stage=Math.Max(stage,6);else if(advanced)stage=Math.Max(stage,2);
   if(stage<1)continue;
   // Pro recipes get at least 40 seconds, and the listed ids get fixed seconds.
   int s=Seconds(stage);if(pro)s=Math.Max(s,40);if(r.ID==9290)s=32;if(r.ID==9299)s=24;if(r.ID==70)s=4;if(Plugin.IsStellarRocket37C(r.ID))s=10;
   if(r.ID==60)s=6;if(r.ID==37)s=8;if(item==6205&&!pro&&!advanced)s=8;
   // Ticks are s*60 but never below the current time, so stage 3 raises a 120-tick recipe to 480
   // while a 600-tick one stays. The listed ids get fixed ticks instead, which can also shorten
   // them.
   int ticks=new[]{61,62,35}.Contains(r.ID)?600:new[]{9290,9291,9293}.Contains(r.ID)?2400:Plugin.IsStellarRocket37C(r.ID)?600:r.ID==9299?1440:r.ID==70?240:Math.Max(r.TimeSpend,s*60);
   // A recipe whose time does not change is not recorded.
   if(ticks==r.TimeSpend)continue;
   Changes[r.ID]=new Change{Id=r.ID,OldTicks=r.TimeSpend,NewTicks=ticks,Stage=stage};r.TimeSpend=ticks;
   Difficulty29B.SyncExecutionTime(r);
  }
 }
}}
