/*
 * Rewrites game prototype data for a research tree. It moves a four-level drive tech chain down
 * two IDs, retires the two IDs left empty, reworks several recipes, and builds lab techs that each
 * own the recipes they unlock. SyncDriveStates32 is the save-side partner of ApplyDrive32: guarded
 * by feature keys, it moves stored progress, the research queue and the retired entries to the new
 * IDs once per save, then recomputes cruise speed. ApplyTechs14 fills RecipeOwners through
 * ConfigureTech14, derives item prerequisites from it, prunes redundant parents and validates the
 * result, throwing InvalidOperationException on any violation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace JalsaTec {
 public sealed partial class Plugin {
  /// <summary>
  /// Copies the data of techs 2908–2911 onto 2906–2909, so level L lives at 2900+L instead of
  /// 2902+L. It then re-links every prerequisite that pointed at the old IDs and retires 2910 and
  /// 2911.
  /// </summary>
  private void ApplyDrive32(){
   // Every source is snapshotted before any write. 2908 and 2909 are both sources (for levels 6
   // and 7) and targets (for levels 8 and 9), so copying in place would mix old and new data.
   Dictionary<int,Dictionary<string,object>> snapshots=new Dictionary<int,Dictionary<string,object>>();
   foreach(int id in new[]{2908,2909,2910,2911}){
    Dictionary<string,object> values=new Dictionary<string,object>();
    foreach(FieldInfo field in typeof(TechProto).GetFields(BindingFlags.Instance|BindingFlags.Public)){
     if(field.Name=="ID")continue;
     object value=field.GetValue(LDB.techs.Select(id));
     // Arrays are cloned so the target and source prototypes do not share one array instance.
     values[field.Name]=value is Array?((Array)value).Clone():value;
    }
    snapshots[id]=values;
   }
   // Tech 2905 anchors the layout. Level 6 lands 4 units to its right, and level 9 lands 16 units
   // to its right.
   Vector2 origin=LDB.techs.Select(2905).Position;
   for(int level=6;level<=9;level++){
    TechProto tech=LDB.techs.Select(2900+level);
    // Fields marked readonly are skipped, because FieldInfo.SetValue cannot write them.
    foreach(KeyValuePair<string,object> pair in snapshots[2902+level]){FieldInfo field=typeof(TechProto).GetField(pair.Key);if(!field.IsInitOnly)field.SetValue(tech,pair.Value);}
    tech.Level=level;
    // Only level 9 becomes repeatable, up to level 10000. Levels 6–8 are single-shot techs.
    tech.MaxLevel=level==9?10000:level;
    tech.Name=Text("Motor de impulso "+level);
    // Old IDs are remapped and self-references removed, then the previous level (2899+level) is
    // added. For example, level 6 gains 2905 as a parent. Distinct drops the duplicate when that
    // parent was already present after remapping.
    tech.PreTechs=tech.PreTechs.Select(id=>id>=2908&&id<=2911?id-2:id).Where(id=>id!=tech.ID).Concat(new[]{2899+level}).Distinct().ToArray();
    tech.PreTechsImplicit=tech.PreTechsImplicit.Select(id=>id>=2908&&id<=2911?id-2:id).ToArray();
    tech.Position=new Vector2(origin.x+4*(level-5),origin.y);
    tech.Published=true;
    tech.IsHiddenTech=false;
    tech.postTechArray=null;
    // Only level 9 gets a nonzero level cost curve, since it is the only repeatable level. The
    // other levels have both coefficients zeroed.
    if(level==9){tech.HashNeeded=6516L;tech.LevelCoef1=-648;tech.LevelCoef2=36;}
    else tech.LevelCoef1=tech.LevelCoef2=0;
    string desc;
    switch(level){
     case 6:desc="Desbloquea Mecha Warp. Coste: 2000 matrices naranjas y 2000 rosas. Crucero limitado a 5000 m/s.";break;
     case 9:desc="Aumenta warp en 3 AU/s por nivel; investigación repetible desde nivel 9. Crucero limitado a 5000 m/s.";break;
     default:desc="Aumenta warp en 3 AU/s. Crucero limitado a 5000 m/s.";break;
    }
    tech.Desc=Text(desc);
    tech.Conclusion=tech.Desc;
   }
   // Techs outside 2901–2911 still reference the old IDs, so their explicit and implicit
   // prerequisites are remapped the same way.
   foreach(TechProto other in LDB.techs.dataArray.Where(t=>t.ID<2901||t.ID>2911)){
    other.PreTechs=other.PreTechs.Select(id=>id>=2908&&id<=2911?id-2:id).Distinct().ToArray();
    other.PreTechsImplicit=other.PreTechsImplicit.Select(id=>id>=2908&&id<=2911?id-2:id).Distinct().ToArray();
   }
   // 2910 and 2911 no longer hold any level. They become hidden, unpublished, prerequisite-free
   // techs that unlock nothing, with MaxLevel pinned to their own Level.
   foreach(int id in new[]{2910,2911}){
    TechProto retired=LDB.techs.Select(id);
    retired.Published=false;
    retired.IsHiddenTech=true;
    retired.PreTechs=retired.PreTechsImplicit=new int[0];
    retired.UnlockFunctions=new int[0];
    retired.UnlockValues=new double[0];
    retired.MaxLevel=retired.Level;
   }
  }
  /// <summary>
  /// Returns early on a null history or mecha. The DriveMigration32 key makes the state move run
  /// once per save, but the cruise speed at the end is recomputed on every call.
  /// </summary>
  internal static void SyncDriveStates32(GameHistoryData history,Mecha mecha){
   if(history==null||mecha==null)return;
   // A save without DriveMigration20 skips the state and queue move. The 2910/2911 reset below
   // still runs for it.
   if(!history.HasFeatureKey(DriveMigration32)){
    if(history.HasFeatureKey(DriveMigration20)){
     // Reads come from a copy, because writes to 2908 and 2909 would otherwise overwrite states
     // that later levels still need to read.
     Dictionary<int,TechState> previous=new Dictionary<int,TechState>(history.techStates);
     for(int level=6;level<=9;level++){
      TechState old;
      if(!previous.TryGetValue(2902+level,out old))continue;
      TechProto tech=LDB.techs.Select(2900+level);
      // Levels 6–8 also count as unlocked when the old chain had passed them. For example, an old
      // curLevel of 9 exceeds 6+2, so level 6 is unlocked.
      bool unlocked=old.unlocked||level<9&&old.curLevel>level+2;
      // For level 9 the old level is shifted by two and clamped to 9..10000. For example, an old
      // curLevel of 14 becomes 12, and an old curLevel of 5 becomes 9.
      int current=level==9?Math.Min(10000,Math.Max(9,old.curLevel-2)):level;
      TechState state=new TechState(unlocked,current,tech.MaxLevel,0L,tech.GetHashNeeded(current),0);
      state.unlockTick=old.unlockTick;
      // Upload points per hash are set only when the first research item is 6006; otherwise they
      // are 0.
      state.uPointPerHash=tech.Items.Length!=0&&tech.Items[0]==6006?tech.ItemPoints[0]:0;
      if(unlocked)state.hashUploaded=state.hashNeeded;
      else if(old.hashNeeded>0L)state.hashUploaded=(long)(Math.Max(0d,Math.Min(1d,(double)old.hashUploaded/old.hashNeeded))*state.hashNeeded);
      history.techStates[2900+level]=state;
     }
     if(history.techQueue!=null){
      // Empty slots and the old 2906/2907 entries are dropped before the remap, so remapped IDs
      // are kept. Hidden nodes are dropped after it.
      int[] queue=history.techQueue.Where(id=>id!=0&&id!=2906&&id!=2907).Select(id=>id>=2908&&id<=2911?id-2:id).Where(id=>!HiddenNodes32.Contains(id)).ToArray();
      Array.Clear(history.techQueue,0,history.techQueue.Length);
      Array.Copy(queue,history.techQueue,Math.Min(queue.Length,history.techQueue.Length));
      // Clears currentTech through its setter found by reflection, which may be non-public, after
      // the queue has been rewritten.
      typeof(GameHistoryData).GetProperty("currentTech",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).GetSetMethod(true).Invoke(history,new object[]{0});
     }
    }
    // Runs for every save on first migration. It gives the retired IDs a fresh locked state at
    // their own level.
    foreach(int id in new[]{2910,2911}){
     TechProto retired=LDB.techs.Select(id);
     history.techStates[id]=new TechState(false,retired.Level,retired.MaxLevel,0L,retired.GetHashNeeded(retired.Level),0);
    }
    history.RegFeatureKey(DriveMigration32);
   }
   // Recomputes cruise speed from history on every call, including after the migration has already
   // run.
   mecha.maxSailSpeed=CruiseFromHistory20(history);
  }
  /// <summary>
  /// Reworks recipe 9250 into a hand-craftable stone conversion and sets the inputs of 9251. It
  /// also renames the alloy, and gives the sail recipe owner 1993.
  /// </summary>
  private void ApplyBalance11(){
   ChangeRecipe(9250,new[]{1005},new[]{20},180);
   RecipeProto stone=LDB.recipes.Select(9250);
   stone.Handcraft=true;
   // Explicit=false makes 9250 eligible to be the item's source recipe when ApplyTechs14 assigns
   // item prerequisite techs.
   stone.Explicit=false;
   stone.Name=Text("Nebulita — conversión de piedra (provisional)");
   stone.Description=Text("Ruta provisional: 20 piedras producen 1 nebulita. Selecciona esta receta para consultar sus usos. También se obtiene minando vetas.");
   ChangeRecipe(9251,new[]{6203,8256,Mineral},new[]{2,1,1},120);
   LDB.items.Select(Alloy).Name=Text("Aleación auronebulítica");
   LDB.recipes.Select(9251).Name=Text("Aleación auronebulítica");
   // ApplyTechs14 removes owners with IDs of 9250 or above, so this entry survives only if
   // SailRecipe is below that or is reassigned there.
   RecipeOwners[SailRecipe]=1993;
  }
  /// <summary>
  /// Extends vanilla recipes and redefines the inputs, counts and result counts of several added
  /// recipes.
  /// </summary>
  private void ApplyRecipes14(){
   foreach(int[] pair in new[]{new[]{97,8256},new[]{8,Mineral}}){
    RecipeProto recipe=LDB.recipes.Select(pair[0]);
    // The extra ingredient is appended with count 1 only when it is absent, so a repeated run does
    // not add it twice.
    if(!recipe.Items.Contains(pair[1]))ChangeRecipe(recipe.ID,recipe.Items.Concat(new[]{pair[1]}).ToArray(),recipe.ItemCounts.Concat(new[]{1}).ToArray(),0);
   }
   ChangeRecipe(9270,new[]{8261,Mineral},new[]{1,1},180);
   ChangeRecipe(9272,new[]{2303,8257,8255},new[]{1,2,2},180);
   ChangeRecipe(9280,new[]{2304,Mineral,8263},new[]{1,8,4},360);
   ChangeRecipe(9281,new[]{2315,Mineral,8265},new[]{1,8,3},360);
   ChangeRecipe(SailRecipe,new[]{Matrix,6203,1123,1404},new[]{1,2,3,4},240);
   ChangeRecipe(9330,new[]{1125,1303,1501,8266},new[]{2,4,2,1},240);
   // Recipe 9330 now yields 6 items per batch.
   LDB.recipes.Select(9330).ResultCounts=new[]{6};
   LDB.recipes.Select(SailRecipe).Description=Text("Velas mejoradas con aluminio simple en lugar de aleación: conserva las cuatro velas por lote.");
   LDB.recipes.Select(9330).Description=Text("Componente de esfera mejorado: sustituye componentes mecánicos sofisticados por cuatro procesadores. Seis componentes en cuatro segundos.");
   LDB.recipes.Select(9270).Description=Text("Ciencia fotónica inicial: una lente y una nebulita. No requiere circuito fotónico.");
   ChangeRecipe(UniversalRecipe,new[]{Singularity,1120,1122},new[]{1,1,1},360);
   ConfigureMegaRecipes21();
   LDB.recipes.Select(9272).Description=Text("Primer escalón aurórico: ensamblador básico, dos placas y dos concentrados. Velocidad x4 frente a x2 del básico.");
  }
  /// <summary>
  /// Rebuilds one lab tech from scratch: name, cost, parents, layout position and unlocked recipes.
  /// It also records that tech as the owner of each reward in RecipeOwners, so a later call
  /// overwrites an earlier owner of the same recipe.
  /// </summary>
  private void ConfigureTech14(int id,string name,int[] parents,int[] matrixIds,int[] counts,int[] rewards,float x,float y,string purpose){
   TechProto t=LDB.techs.Select(id);
   if(t==null)throw new InvalidOperationException("JOSE14: falta tecnología "+id);
   t.Name=Text(name);
   // The cost text pairs counts with item names. For example, {40,80} with {Photon,Gravity} gives
   // "40 <name> + 80 <name>". Zip stops at the shorter array.
   t.Desc=Text(purpose+" Coste total: "+string.Join(" + ",counts.Zip(matrixIds,(count,item)=>count+" "+Localization.Translate(LDB.items.Select(item).Name)))+".");
   t.Conclusion=t.Desc;
   t.PreTechs=parents;
   t.PreTechsImplicit=new int[0];
   t.PreItem=new int[0];
   t.Items=matrixIds;
   t.ItemPoints=counts;
   t.HashNeeded=3600L;
   t.IsLabTech=true;
   // The property arrays get their own copies, while Items and ItemPoints keep the caller's
   // arrays.
   t.PropertyOverrideItems=(int[])matrixIds.Clone();
   t.PropertyItemCounts=(int[])counts.Clone();
   t.PropertyOverrideItemArray=new IDCNT[0];
   // Retired recipes are filtered out before assignment. Any remaining reward with an ID below
   // 9000 throws in the loop.
   rewards=rewards.Where(r=>!RetiredRecipes.Contains(r)).ToArray();
   t.UnlockRecipes=rewards;
   t.Published=true;
   t.IsHiddenTech=false;
   t.postTechArray=null;
   t.Position=new Vector2(x,y);
   foreach(int r in rewards){
    if(r<9000||RetiredRecipes.Contains(r))throw new InvalidOperationException("JOSE14: recompensa no José o retirada "+r);
    RecipeOwners[r]=id;
   }
  }
  /// <summary>
  /// Builds the tech tree at row y, using x positions that grow from left to right, with some
  /// branches at y-6 and y-12. The later steps depend on RecipeOwners being complete by then.
  /// </summary>
  private void ApplyTechs14(float y){
   // Clears earlier owners of added recipes, so the ownership below comes only from this method
   // and the calls it makes.
   foreach(int r in RecipeOwners.Keys.Where(id=>id>=9250).ToArray())RecipeOwners.Remove(r);
   int[] initial=new[]{9250,9258,9259,9263};
   TechProto start=LDB.techs.Select(1);
   // The starting recipes go on tech 1. Distinct avoids duplicates when they are already listed.
   start.UnlockRecipes=(start.UnlockRecipes??new int[0]).Concat(initial).Distinct().ToArray();
   foreach(int r in initial)RecipeOwners[r]=1;
   ConfigureTech14(JoseRoot13,"Ciencia José",new[]{1002,InitialTech},new[]{6001},new[]{20},new[]{9251,9260,9264,9270,FoundryRecipe,9272},17f,y,"Desbloquea la matriz fotónica, la aleación y placas auróricas, el horno y el ensamblador auróricos. Preparación básica disponible desde el inicio.");
   ConfigureTech14(1992,"Óptica y gravitación José",new[]{JoseRoot13,1111},new[]{Photon},new[]{60},new[]{9261,9262,9265,9266,9267,9268,9269,9271},21f,y,"Amplía la industria con hilo, bobinas, fibra, circuitos y módulos. Desbloquea la matriz gravitónica.");
   ConfigureTech14(Research,"Convergencia multicolor José",new[]{1992,1312},new[]{Photon,Gravity},new[]{40,80},new[]{9312,9254},29f,y,"Combina ambas ciencias con el sustrato prismático. Desbloquea la matriz multicolor tras la matriz de información de Genesis.");
   ConfigureTech14(1993,"Producción aurórica eficiente",new[]{Research},new[]{Matrix},new[]{60},new[]{9273,9274},33f,y,"Mejora el rendimiento de los lingotes y placas auróricos sin exigir otro tipo de máquina.");
   ConfigureTech14(1994,"Materiales estelares Pro",new[]{StellarTech,1403,1133,1131,1132,1123,1125},new[]{Matrix,6005},new[]{100,80},Enumerable.Range(9290,6).ToArray(),41f,y,"Rutas Pro con minerales estelares para diamante, silicio, grafeno, nanotubos, titanio y Casimir. Requiere sus tecnologías originales.");
   ConfigureTech14(1995,"Industria nebulítica José",new[]{1992,1942},new[]{Photon,Gravity},new[]{40,80},new[]{9280,9281,9283},25f,y-12f,"Desbloquea ensamblador, horno y cinta nebulíticos. Requieren el equipo estándar anterior; sus investigaciones originales se mantienen en Genesis.");
   ConfigureTech14(1996,"Producción orbital José",new[]{Research,1943,1521},new[]{6003,Matrix},new[]{80,100},new[]{SailRecipe,9330},33f,y-6f,"Velas solares y componentes de esfera más eficientes. Las rutas estelares Pro se investigan después.");
   ConfigureTech14(StellarTech,"Mineralogía estelar José",new[]{1996,1704,1705},new[]{Matrix,6005},new[]{100,80},new[]{9302,9303,9304,9305,9313,9314,9315,9316,9317,9318,9319,9320,9321,9322},37f,y-6f,"Procesa horizontita y neutronita, separa gases nobles y fabrica componentes estelares.");
   ConfigureTech14(PrecisionTech,"Fabricación de precisión estelar",new[]{StellarTech,1995,1943},new[]{Matrix,6005},new[]{120,80},new[]{9282,9284},41f,y-12f,"Desbloquea horno y cinta precisos. El ensamblador preciso conserva su investigación original de Genesis.");
   ConfigureTech14(SingularityTech,"Convergencia estelar José",new[]{StellarTech},new[]{Matrix,6005},new[]{120,80},new[]{9306,9307,9333,9334},41f,y-6f,"Desbloquea las matrices fotónica eclipsada y gravitónica sobrecargada. Sus ramas de horizontita y neutronita se reúnen con la multicolor para fabricar la matriz estelar.");
   ConfigureTech14(EquipmentTech,"Equipamiento estelar José",new[]{SingularityTech,1142},new[]{Singularity,6280},new[]{80,80},new[]{9309,9310,9311},45f,y-12f,"Desbloquea extractor de petróleo, refinería y colisionador avanzados.");
   ConfigureTech14(UniversalEfficiencyTech,"Síntesis universal Pro",new[]{SingularityTech,1507},new[]{Singularity,6006},new[]{80,40},new[]{UniversalRecipe},45f,y,"Desbloquea la alternativa de doce matrices universales por lote. La receta blanca normal sigue en Genesis.");
   ConfigureTech14(1965,"Electrónica estelar Pro",new[]{StellarTech,1502,1703,1302,1947},new[]{Matrix,6005},new[]{100,80},new[]{9296,9297,9298},45f,y-18f,"Combinadores, contenedores de partículas y procesadores Pro. Conserva las rutas normales y avanzadas en sus tecnologías de Genesis.");
   ConfigureTech14(1966,"Conversión masa-energía Pro",new[]{1965,1506},new[]{Matrix,6280},new[]{100,80},new[]{9299},53f,y-18f,"Acelera la conversión masa-energía sin aumentar el rendimiento por fotón frente a la avanzada. Requiere inversión de Dirac.");
   ConfigureMegaTech21(y);
   ApplyAstralScience26(y);
   BindRelease45Research();
   BindResonatorResearch40();
   // Each item takes as its prerequisite the owner of the first non-explicit, non-retired recipe
   // that produces it, if that recipe has an owner.
   foreach(ItemProto item in items){
    RecipeProto recipe=recipes.FirstOrDefault(r=>r.Results.Contains(item.ID)&&!r.Explicit&&!RetiredRecipes.Contains(r.ID));
    int owner;
    if(recipe!=null&&RecipeOwners.TryGetValue(recipe.ID,out owner))item.PreTechOverride=owner;
   }
   LDB.techs.Select(SingularityTech).Name=Text("Convergencia estelar José");
   LDB.items.Select(Singularity).Name=Text("Matriz estelar José");
   LDB.recipes.Select(9306).Name=Text("Matriz estelar José");
   LDB.techs.Select(1994).IconPath=LDB.techs.Select(1403).IconPath;
   LDB.techs.Select(1965).IconPath=LDB.techs.Select(1302).IconPath;
   LDB.techs.Select(1966).IconPath=LDB.techs.Select(1704).IconPath;
   // Drops any parent for which DependsOn15 holds against another listed parent, checked against
   // the original list. For example, with parents {A,B} where DependsOn15(B,A) is true, only B
   // stays.
   foreach(TechProto t in LDB.techs.dataArray.Where(t=>IsJoseTech15(t.ID))){
    int[] parents=t.PreTechs;
    t.PreTechs=parents.Where(parent=>!parents.Any(other=>other!=parent&&DependsOn15(other,parent))).ToArray();
   }
   // Validation runs after pruning, and the layout check then requires every parent to sit
   // strictly left of its child.
   ValidateProgression14();
   foreach(TechProto t in LDB.techs.dataArray.Where(t=>IsJoseTech15(t.ID)))
    foreach(int p in t.PreTechs){
     TechProto parent=LDB.techs.Select(p);
     if(parent!=null&&parent.Position.x>=t.Position.x)throw new InvalidOperationException("JOSE15: conexión sin espacio horizontal "+p+" -> "+t.ID);
    }
  }
  /// <summary>
  /// Enforces three rules, throwing InvalidOperationException on the first violation. A recipe is
  /// rewarded by at most one tech, a tech cannot require a matrix that only its own reward
  /// produces, and every non-retired recipe has an owner.
  /// </summary>
  private void ValidateProgression14(){
   TechProto[] techs=LDB.techs.dataArray.Where(t=>IsJoseTech15(t.ID)).ToArray();
   Dictionary<int,int> owners=new Dictionary<int,int>();
   foreach(TechProto tech in techs)
    foreach(int id in tech.UnlockRecipes){
     if(owners.ContainsKey(id))throw new InvalidOperationException("JOSE14: recompensa duplicada "+id);
     owners[id]=tech.ID;
     RecipeProto reward=LDB.recipes.Select(id);
     // A required item is a deadlock when no other non-retired recipe with GridIndex>0 also
     // produces it.
     if(reward!=null&&reward.Results.Intersect(tech.Items).Any(item=>!LDB.recipes.dataArray.Any(other=>other.ID!=id&&other.GridIndex>0&&!RetiredRecipes.Contains(other.ID)&&other.Results.Contains(item))))throw new InvalidOperationException("JOSE14: una matriz se exige para desbloquearse "+id);
    }
   // Only RecipeOwners counts here, so owners set outside ConfigureTech14, such as tech 1's
   // starting recipes, also satisfy this check.
   foreach(RecipeProto recipe in recipes.Where(r=>!RetiredRecipes.Contains(r.ID)))
    if(!RecipeOwners.ContainsKey(recipe.ID))throw new InvalidOperationException("JOSE14: receta sin investigación "+recipe.ID);
  }
  /// <summary>
  /// Throws if either item ID or either recipe ID is already taken, before adding anything. This
  /// avoids overwriting existing entries.
  /// </summary>
  private void RegisterAstral25(){
   foreach(int id in new[]{EclipsedPhoton25,OverchargedGravity25})if(LDB.items.Exist(id))throw new InvalidOperationException("Astral25: objeto ocupado "+id);
   foreach(int id in new[]{9333,9334})if(LDB.recipes.Exist(id))throw new InvalidOperationException("Astral25: receta ocupada "+id);
   AddItem(EclipsedPhoton25,"Matriz fotónica eclipsada","Matriz de confinamiento de horizonte para convergencia estelar.","Icons/ItemRecipe/t-matrix",807,11,new Color(1f,0.65f,0.18f));
   AddItem(OverchargedGravity25,"Matriz gravitónica sobrecargada","Matriz de confinamiento neutrónico para convergencia estelar.","Icons/ItemRecipe/t-matrix",808,11,new Color(0.4f,1f,0.52f));
   AddRecipe(9333,"Matriz fotónica eclipsada",807,15,false,new[]{Photon,8286},new[]{1,1},EclipsedPhoton25,1,240);
   AddRecipe(9334,"Matriz gravitónica sobrecargada",808,15,false,new[]{Gravity,Containment},new[]{1,1},OverchargedGravity25,1,240);
   // Both new recipes are assigned to SingularityTech, whose ConfigureTech14 rewards also list
   // 9333 and 9334.
   RecipeOwners[9333]=RecipeOwners[9334]=SingularityTech;
  }
  /// <summary>
  /// Redefines inputs for recipes that use the two new matrices and related items. Recipe 9306 now
  /// takes one Matrix plus one of each new matrix.
  /// </summary>
  private void ApplyAstral25Recipes(){
   ChangeRecipe(9267,new[]{8259,Mineral},new[]{1,1},0);
   ChangeRecipe(9319,new[]{Diamond,8260,8278},new[]{2,1,1},0);
   ChangeRecipe(9307,new[]{8280,Armor,8266},new[]{1,1,1},0);
   ChangeRecipe(9315,new[]{8279,1000},new[]{2,2},0);
   ChangeRecipe(9321,new[]{Neon,Xenon,1119},new[]{4,2,1},0);
   ChangeRecipe(9322,new[]{Superconductor,8281,GasCell},new[]{1,1,1},0);
   ChangeRecipe(9306,new[]{Matrix,EclipsedPhoton25,OverchargedGravity25},new[]{1,1,1},0);
   ChangeRecipe(UniversalRecipe,new[]{Singularity,1120,1122},new[]{1,1,1},0);
   // Each batch of the universal recipe yields 12 items, matching its tech description.
   LDB.recipes.Select(UniversalRecipe).ResultCounts=new[]{12};
  }
 }
}
