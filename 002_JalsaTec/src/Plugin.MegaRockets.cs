using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
namespace JalsaTec {
 public sealed partial class Plugin {
  /// <summary>
  /// Stellar rocket recipe and the MoreMegaStructure rocket recipe it copies. 9343 copies the
  /// small carrier rocket (83, item 1503). Each stellar route sits one row below its original in
  /// DefaultLayout36H and PublishedLayout46 (338 over 9340, 83 over 9343).
  /// </summary>
  static readonly int[][] MegaRockets21={new[]{9340,338},new[]{9341,341},new[]{9342,342},new[]{9343,83},new[]{9452,339},new[]{9453,340},new[]{9454,372}};
  static readonly string[] MegaRocketNames21={"Cohete de descompresor — Estelar","Cohete de ensamblador interestelar — Estelar","Cohete de reconstructor de cristales — Estelar","Cohete portador pequeño — Estelar","Cohete de nexo científico — Estelar","Cohete de generador resonante — Estelar","Cohete de cañón estelar — Estelar"};
  /// <summary>
  /// mega21 is set here and nowhere else. Without MoreMegaStructure nothing is registered. With it,
  /// tech 1967 and one stellar route per original rocket found in the catalog: the original batch
  /// plus one stellar matrix gives three output batches in 600 ticks. A missing original only
  /// skips its own route, so optional rocket types never gate one another.
  /// </summary>
  void RegisterMega21(){mega21=Chainloader.PluginInfos.ContainsKey(MegaGuid21);if(!mega21)return;
   if(LDB.techs.Exist(1967))throw new InvalidOperationException("JOSE21: tecnología megaestructural ocupada 1967");
   for(int i=0;i<MegaRockets21.Length;i++){int id=MegaRockets21[i][0];if(LDB.recipes.Exist(id))throw new InvalidOperationException("JOSE21: receta de cohete ocupada "+id);RecipeProto o=LDB.recipes.Select(MegaRockets21[i][1]);if(o==null)continue;
    // Slot 817 is shared like the other alternatives; RepairCatalog29 and the layouts give each its own cell.
    AddRecipe(id,MegaRocketNames21[i],817,(int)o.Type,false,o.Items.Concat(new[]{Singularity}).ToArray(),o.ItemCounts.Concat(new[]{1}).ToArray(),o.Results[0],o.ResultCounts[0]*3,600);
    RecipeProto r=recipes.Last();r.Explicit=true;RecipeOwners[id]=1967;StellarOriginals37C[id]=o.ID;megaRecipes21.Add(r);}
   RegisterTech(1967,"Ingeniería megaestructural",new[]{SingularityTech},new[]{Singularity},megaRecipes21.Select(r=>r.ID).ToArray());
   Logger.LogInfo("JOSE21 MEGA | MoreMegaStructure detectado | cohetes estelares="+string.Join(",",megaRecipes21.Select(r=>r.ID))+" | tech=1967");}
  /// <summary>
  /// The original recipe of a MoreMegaStructure item: the first recipe below 9000 on the catalog
  /// grid that yields it. Stellar copies (9000 and up) never count.
  /// </summary>
  internal static RecipeProto OriginalMegaRecipe21(int item){return LDB.recipes.dataArray.FirstOrDefault(r=>r.ID<9000&&r.Results.Contains(item)&&CatalogGrid21a(r.GridIndex));}
  /// <summary>
  /// Rebuilds every stellar route from its original as it stands now: the original ingredients plus
  /// one stellar matrix, the original results times three. The time is left to TrialTiming35.
  /// </summary>
  void ConfigureMegaRecipes21(){if(!mega21)return;
   foreach(RecipeProto r in megaRecipes21){RecipeProto o=LDB.recipes.Select(StellarOriginals37C[r.ID]);if(o==null)throw new InvalidOperationException("JOSE21: falta receta original "+StellarOriginals37C[r.ID]);
    ChangeRecipe(r.ID,o.Items.Concat(new[]{Singularity}).ToArray(),o.ItemCounts.Concat(new[]{1}).ToArray());r.Type=o.Type;r.Results=(int[])o.Results.Clone();r.ResultCounts=o.ResultCounts.Select(c=>c*3).ToArray();}}
  /// <summary>
  /// First setup of 1967 in the José row y, after the stellar convergence it needs. At x 49 it sits
  /// right of every parent; ApplyAstralScience26 keeps these parents and rewards and moves it to 61.
  /// </summary>
  void ConfigureMegaTech21(float y){if(!mega21)return;
   ConfigureTech14(1967,"Ingeniería megaestructural",new[]{SingularityTech},new[]{Singularity},new[]{160},megaRecipes21.Select(r=>r.ID).ToArray(),49f,y-12f,"Cohetes estelares de MoreMegaStructure. Conserva las tecnologías originales.");}
  /// <summary>
  /// Runs after Genesis's MoreMegaStructure compatibility has rewritten the mod's recipes. The
  /// stellar routes follow their originals again, and the mega recipe times (234/235) become the
  /// Normal baseline before the current difficulty is applied, so Easy and Hard scale them too.
  /// </summary>
  internal void FinalizeMega21(){if(!mega21||!Ready)return;try{
   ConfigureMegaRecipes21();foreach(RecipeProto r in megaRecipes21){r.Preload(Array.IndexOf(LDB.recipes.dataArray,r));ApplyMegaIcon21(r);r.preTech=LDB.techs.Select(RecipeTech(r.ID));}RecipeUses11e.Rebuild();
   Difficulty29B.RefreshMegaNormal();Difficulty29B.Apply(Difficulty29B.Current);
   Logger.LogInfo("JOSE21 MEGA FINAL | cohetes estelares="+megaRecipes21.Count+" | recetas "+string.Join(",",MegaRecipeIds21)+" capturadas para la dificultad");}catch(Exception e){Fail("MEGA",e);}}
  /// <summary>
  /// A stellar route shows its original's icon, or the rocket's own when the original has none.
  /// Every other recipe is left alone.
  /// </summary>
  void ApplyMegaIcon21(RecipeProto recipe){if(!megaRecipes21.Contains(recipe))return;Sprite icon=LDB.recipes.Select(StellarOriginals37C[recipe.ID])?.iconSprite??LDB.items.Select(recipe.Results[0]).iconSprite;AccessTools.Field(typeof(RecipeProto),"_iconSprite").SetValue(recipe,icon);}
  /// <summary>
  /// Tinted copy of a machine material; TintMachine caches one per source. Like the belt tint in
  /// BeltAppearance, the colour keeps its strongest channel as brightness and takes the tint's
  /// hue, with alpha kept: (0.4, 0.2, 0.1) tinted (0, 1, 0) gives (0, 0.4, 0).
  /// </summary>
  static Material TintedCopy(Material source,Color tint){Material copy=new Material(source);if(copy.HasProperty("_Color")){Color c=source.GetColor("_Color");float l=Math.Max(c.r,Math.Max(c.g,c.b));copy.SetColor("_Color",new Color(tint.r*l,tint.g*l,tint.b*l,c.a));}return copy;}
  /// <summary>
  /// Runs only with MoreMegaStructure. Which tower entries it hides is not named by any caller,
  /// comment or table in the plugin, so nothing is hidden yet.
  /// </summary>
  void HideExternalTowers21a(){if(!mega21)return;}
 }
}
