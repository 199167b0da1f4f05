using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace JalsaTec {
 public sealed partial class Plugin {
  /// <summary>
  /// A stellar rocket is a recipe mapped to its original rocket recipe in StellarOriginals37C.
  /// </summary>
  internal static bool IsStellarRocket37C(int id)=>StellarOriginals37C.ContainsKey(id);
  /// <summary>
  /// The mod's own recipes, the ones AddRecipe registered. The native layout leaves them alone.
  /// </summary>
  bool Ours(RecipeProto r)=>r!=null&&recipes.Contains(r);
  /// <summary>
  /// The Astral matrices go to row 1 of the matrices tab in research order (CubeItems, from
  /// photonic 8267 to stellar 8282), each with its single-output recipes in the same cell.
  /// </summary>
  void ArrangeMatrices(){
   int[] order=TechnologyLayout455.CubeItems;
   for(int i=0;i<order.Length;i++){ItemProto item=LDB.items.Select(order[i]);if(item==null)continue;item.GridIndex=matrixTab*1000+101+i;
    foreach(RecipeProto recipe in LDB.recipes.dataArray.Where(r=>r.Results.Length==1&&r.Results[0]==item.ID&&!RetiredRecipes.Contains(r.ID)))recipe.GridIndex=item.GridIndex;}
  }
  /// <summary>
  /// Each machine line takes one row of the Astral tab from row 6 down, one column per tier, so
  /// tier IV of line 0 (8270) lands on slot 604. Only the mod's own buildings move; the native tiers keep
  /// their tab and leave their column empty. The advanced machines stay in row 6 from column 14,
  /// as registered (614-616).
  /// </summary>
  void ArrangeBuildings(){
   HashSet<int> own=new HashSet<int>(items.Select(i=>i.ID));
   for(int line=0;line<MachineLines.Length;line++){if(6+line>9)throw new InvalidOperationException("Astral: sin fila para la línea de máquinas "+line);for(int tier=0;tier<MachineLines[line].Length;tier++)if(own.Contains(MachineLines[line][tier]))MoveJoseItem(MachineLines[line][tier],(6+line)*100+tier+1);}
   for(int i=0;i<AdvancedEquipment.Length;i++)if(own.Contains(AdvancedEquipment[i]))MoveJoseItem(AdvancedEquipment[i],614+i);
  }
  /// <summary>
  /// Tech 1990 (orbital construction) is added here as a placeholder with no rewards, like the
  /// other Register steps; ApplyScience34 gives it recipe 9330, its cost and its place under 1996.
  /// </summary>
  void RegisterPolish34(){
   if(LDB.techs.Exist(1990))throw new InvalidOperationException("Astral34: tecnología ocupada 1990");
   RegisterTech(1990,"Construcción orbital eficiente",new[]{1996},new[]{Matrix},new int[0]);
  }
  /// <summary>
  /// The recipe passes of each version run here in version order, at the start of Finish, so
  /// every later step sees the final recipes: 10, 11, 14, 15, 25, 29, 29D, 31, 33, 35B, 35C, 37
  /// (with 37H), 37B and 41. A later pass overrides an earlier one on the same recipe, for example
  /// 37B sets 9280 after 31 and 37. ApplyRecipes32 is left out: it retires the Pro alternatives
  /// and the 9312-9322 components that later versions use again. Then the arrangements of 29, 29A,
  /// 29B, 29D and 31 put the materials that AddMaterial29 parks off the grid on free cells, and
  /// ArrangeIndustry29B moves the 29B ores off slot 818 and gives the retired 29B recipes cell 0
  /// (RegisterIndustry29B's comments).
  /// </summary>
  void ApplyIndustryPolicy(){
   changedRecipes.Clear();
   ApplySession10Recipes();ApplyBalance11();ApplyRecipes14();ApplyAlternatives15();ApplyAstral25Recipes();ApplyIndustry29Recipes();ApplyIndustry29D();ApplyRecipes31();ApplyRecipes33();ApplyRecipes35B();ApplyRecipes35C();ApplyRecipes37();ApplyUnitMatrices37B();ApplyRecipes410();ArrangeIndustry29();ArrangeActinides29A();ArrangeIndustry29B();ArrangeIndustry29D();ArrangeChemistry31();
   Logger.LogInfo("ASTRAL INDUSTRIA | política aplicada | recetas modificadas="+changedRecipes.Distinct().Count()+" | Pro="+stellarRecipes.Count);
  }
  /// <summary>
  /// Stops the load unless the industry steps left what the rest of the mod reads: five machines
  /// per line with one upgrade chain and grades 1-5, assemblers (type 18) and furnaces (type 19)
  /// faster at every tier, belts faster at every tier, each advanced machine as grade 2 of its base
  /// machine, and each Pro recipe making what its rare alternative makes.
  /// </summary>
  void ValidateIndustry(){
   if(MachineLines.Length<3)throw new InvalidOperationException("Astral industria: faltan líneas de máquinas");
   for(int line=0;line<MachineLines.Length;line++){int[] row=MachineLines[line];if(row.Length!=5||row.Distinct().Count()!=5)throw new InvalidOperationException("Astral industria: la línea "+line+" no tiene cinco máquinas");
    for(int tier=0;tier<5;tier++){ItemProto item=LDB.items.Select(row[tier]);if(item==null||item.prefabDesc==null)throw new InvalidOperationException("Astral industria: falta la máquina "+row[tier]);if(item.Grade!=tier+1||item.Upgrades==null||!item.Upgrades.SequenceEqual(row))throw new InvalidOperationException("Astral industria: cadena de mejora rota "+row[tier]);}}
   for(int line=0;line<2;line++)for(int tier=0;tier<5;tier++){PrefabDesc d=LDB.items.Select(MachineLines[line][tier]).prefabDesc;if((int)d.assemblerRecipeType!=18+line)throw new InvalidOperationException("Astral industria: tipo de receta inválido "+MachineLines[line][tier]);if(tier>0&&d.assemblerSpeed<=LDB.items.Select(MachineLines[line][tier-1]).prefabDesc.assemblerSpeed)throw new InvalidOperationException("Astral industria: velocidad no creciente "+MachineLines[line][tier]);}
   for(int tier=1;tier<5;tier++)if(LDB.items.Select(MachineLines[2][tier]).prefabDesc.beltSpeed<=LDB.items.Select(MachineLines[2][tier-1]).prefabDesc.beltSpeed)throw new InvalidOperationException("Astral industria: velocidad de cinta no creciente "+MachineLines[2][tier]);
   foreach(int id in AdvancedEquipment){ItemProto item=LDB.items.Select(id);if(item==null||item.Grade!=2||item.Upgrades==null||item.Upgrades.Length!=2||item.Upgrades[1]!=id)throw new InvalidOperationException("Astral industria: máquina avanzada sin cadena "+id);}
   for(int i=0;i<stellarRecipes.Count;i++){RecipeProto pro=stellarRecipes[i];if(RetiredRecipes.Contains(pro.ID))continue;RecipeProto rare=LDB.recipes.Select(RareAlternatives[i]);if(rare==null||!(pro.Results??new int[0]).SequenceEqual(rare.Results??new int[0]))throw new InvalidOperationException("Astral industria: la receta Pro "+pro.ID+" no produce lo mismo que "+RareAlternatives[i]);}
   Logger.LogInfo("ASTRAL INDUSTRIA VALIDADA | líneas="+MachineLines.Length+" | avanzadas="+AdvancedEquipment.Length+" | Pro="+stellarRecipes.Count);
  }
  /// <summary>
  /// Release 37C merges 1203 (the Genesis precision assembler) and 1987 into PrecisionTech: 1988
  /// takes their rewards and becomes their owner, and both stay defined but hidden and retired.
  /// PolishTree37C then moves their links onto 1988, and SyncRelease37C keeps the three unlocked
  /// together in saves.
  /// </summary>
  void ApplyScience37C(){
   TechProto precision=LDB.techs.Select(PrecisionTech);if(precision==null)throw new InvalidOperationException("Astral37C: falta la tecnología "+PrecisionTech);
   foreach(int id in new[]{1203,1987}){
    TechProto replica=LDB.techs.Select(id);if(replica==null)throw new InvalidOperationException("Astral37C: falta la tecnología "+id);
    int[] rewards=(replica.UnlockRecipes??new int[0]).Where(r=>!RetiredRecipes.Contains(r)).ToArray();
    precision.UnlockRecipes=(precision.UnlockRecipes??new int[0]).Concat(rewards).Distinct().ToArray();
    foreach(int r in rewards)RecipeOwners[r]=PrecisionTech;
    replica.UnlockRecipes=new int[0];replica.Published=false;replica.IsHiddenTech=true;replica.postTechArray=null;RetiredTechs.Add(id);
   }
   precision.postTechArray=null;
  }
  /// <summary>
  /// After the 34B balance and the tree editor, each stellar rocket (StellarOriginals37C, filled by
  /// RegisterMega21) is unlocked by 1967 alone and takes it as its research; Release37C also asks
  /// for the original recipe at run time. Without tech 1967 (no MoreMegaStructure) nothing changes.
  /// </summary>
  void ApplyResearch37C(){
   TechProto rockets=LDB.techs.Select(1967);if(rockets==null)return;
   foreach(int id in StellarOriginals37C.Keys){
    RecipeProto stellar=LDB.recipes.Select(id);if(stellar==null)throw new InvalidOperationException("Astral37C: falta el cohete estelar "+id);
    RecipeOwners[id]=rockets.ID;stellar.preTech=rockets;
    foreach(TechProto t in LDB.techs.dataArray.Where(t=>t.ID!=rockets.ID&&t.UnlockRecipes!=null&&t.UnlockRecipes.Contains(id)))t.UnlockRecipes=t.UnlockRecipes.Where(r=>r!=id).ToArray();
   }
   rockets.UnlockRecipes=(rockets.UnlockRecipes??new int[0]).Concat(StellarOriginals37C.Keys).Distinct().ToArray();
   rockets.unlockRecipeArray=rockets.UnlockRecipes.Select(r=>LDB.recipes.Select(r)).Where(r=>r!=null).ToArray();
   Logger.LogInfo("ASTRAL37C COHETES | tech=1967 | estelares="+string.Join(",",StellarOriginals37C.Select(p=>p.Key+"<-"+p.Value)));
  }
  /// <summary>
  /// Recipes that make one of the AdvancedChemistry37H materials (germanium, zirconium, mercury,
  /// magma and petroleum crystal) move from the furnace to the chemical plant.
  /// </summary>
  void ApplyIndustry37H(){
   foreach(RecipeProto r in recipes.Where(r=>!RetiredRecipes.Contains(r.ID)&&r.Type==ERecipeType.Smelt&&r.Results.Length==1&&AdvancedChemistry37H.Contains(r.Results[0]))){r.Type=ERecipeType.Chemical;changedRecipes.Add(r);}
  }
  /// <summary>
  /// Tech 1990 unlocks the Dyson sphere component route 9330 one step right of 1996, and no other
  /// tech keeps 9330.
  /// </summary>
  void ApplyScience34(float y){
   TechProto orbital=LDB.techs.Select(1996);
   ConfigureTech14(1990,"Construcción orbital eficiente",new[]{1996},new[]{6003,Matrix},new[]{80,100},new[]{9330},orbital.Position.x+4f,y-10f,"Ruta alternativa de componentes de esfera de Dyson con componentes Astral.");
   foreach(TechProto t in LDB.techs.dataArray.Where(t=>t.ID!=1990))t.UnlockRecipes=(t.UnlockRecipes??new int[0]).Where(id=>id!=9330).ToArray();
  }
  /// <summary>
  /// Runs after every science step has rewritten the José links. A prerequisite cycle stops the
  /// load; a drawn link to a node that is not shown (unpublished, hidden or in HiddenNodes32)
  /// becomes implicit, so it is still required but draws no line; and each shown José tech sits at
  /// least 4 units right of its drawn parents, in at most 32 passes, as in ApplyScience29.
  /// </summary>
  void ArrangeScience32(float y){
   Dictionary<int,TechProto> map=LDB.techs.dataArray.ToDictionary(t=>t.ID);
   Func<int,bool> shown=id=>map.ContainsKey(id)&&map[id].Published&&!map[id].IsHiddenTech&&!HiddenNodes32.Contains(id);
   TechProto[] jose=LDB.techs.dataArray.Where(t=>IsJoseTech15(t.ID)&&shown(t.ID)).ToArray();
   foreach(TechProto t in jose){
    if(Parents32(t).Any(p=>Ancestor32(t.ID,p,map,new HashSet<int>())))throw new InvalidOperationException("Astral32: ciclo de investigación "+t.ID);
    int[] hidden=(t.PreTechs??new int[0]).Where(p=>!shown(p)).ToArray();
    if(hidden.Length>0){t.PreTechs=t.PreTechs.Except(hidden).ToArray();t.PreTechsImplicit=(t.PreTechsImplicit??new int[0]).Concat(hidden).Distinct().ToArray();t.postTechArray=null;}
   }
   for(int pass=0;pass<32;pass++){
    bool changed=false;
    foreach(TechProto t in jose.OrderBy(t=>t.Position.x)){float x=(t.PreTechs??new int[0]).Where(map.ContainsKey).Select(p=>map[p].Position.x+4f).DefaultIfEmpty(t.Position.x).Max();if(t.Position.x<x){t.Position=new Vector2(x,t.Position.y);changed=true;}}
    if(!changed)return;
    if(pass==31)throw new InvalidOperationException("Astral32: ciclo de posiciones científicas");
   }
  }
  /// <summary>
  /// Laboratorio Mk.II (1901) hangs from 1968 in the tree, so 1968 becomes one of its explicit
  /// prerequisites; PolishTree38 then keeps it as the drawn link and places 1901 beside it.
  /// </summary>
  void AlignLaboratory37H(){
   TechProto lab=LDB.techs.Select(1901);if(lab==null||LDB.techs.Select(1968)==null)throw new InvalidOperationException("Astral37H: faltan 1901 o 1968");
   lab.PreTechs=(lab.PreTechs??new int[0]).Concat(new[]{1968}).Distinct().ToArray();
   lab.PreTechsImplicit=(lab.PreTechsImplicit??new int[0]).Where(id=>id!=1968).ToArray();lab.postTechArray=null;
  }
  /// <summary>
  /// The native buildings whose gate RestoreGenesisTree13 writes back (nativeItemOverrides13:
  /// 2304, 2315, 2305, 2902) take the shown tech that now unlocks their construction recipe (the
  /// main recipe, else the lowest-ID catalog recipe that makes only them), its owner first. For
  /// example, once 37C moves recipe 47 to 1988, item 2305 is gated by 1988. An item with no such
  /// recipe keeps its saved gate.
  /// </summary>
  void AlignConstruction38A(){
   foreach(int id in nativeItemOverrides13.Keys.ToArray()){
    ItemProto item=LDB.items.Select(id);if(item==null)continue;
    RecipeProto build=item.maincraft!=null&&!RetiredRecipes.Contains(item.maincraft.ID)?item.maincraft:LDB.recipes.dataArray.Where(r=>!RetiredRecipes.Contains(r.ID)&&!r.Explicit&&CatalogGrid21a(r.GridIndex)&&r.Results!=null&&r.Results.Length==1&&r.Results[0]==id).OrderBy(r=>r.ID).FirstOrDefault();if(build==null)continue;
    TechProto[] unlocking=LDB.techs.dataArray.Where(t=>t.Published&&!t.IsHiddenTech&&t.UnlockRecipes!=null&&t.UnlockRecipes.Contains(build.ID)).ToArray();if(unlocking.Length==0)continue;
    int owner;TechProto gate=RecipeOwners.TryGetValue(build.ID,out owner)?unlocking.FirstOrDefault(t=>t.ID==owner)??unlocking[0]:unlocking[0];
    nativeItemOverrides13[id]=gate.ID;
   }
  }
 }
}
