/*
 * Writes diagnostic logs about items, recipes, techs, icon atlas indices and lab state, and logs
 * when a recipe's replicator slot changes. It handles failure and teardown, reads and writes a
 * versioned save block, and rearranges catalog grid cells and tech-tree positions and
 * prerequisites. The logging, layout and tree methods share the plugin's recipe, item and
 * retired-ID collections. Grid indices are treated as tab*1000 + row*100 + column, with rows 1–9
 * and columns 1–17.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UI = UnityEngine.UI;
using System.IO;
using UnityEngine;
using xiaoye97;
using CommonAPI;
using CommonAPI.Systems;
using NebulaAPI.Interfaces;
using NebulaAPI.DataStructures;
using NebulaAPI.GameState;
using crecheng.DSPModSave;
namespace JalsaTec {
public sealed partial class Plugin : BaseUnityPlugin, IModCanSave, IMultiplayerModWithSettings {
 /// <summary>
 /// Read-only dump of game state to the log; it reads the history, the main player's package and
 /// the locally loaded planet factory.
 /// </summary>
 void Report(){
  Logger.LogInfo(GSGeneration29E.Diagnostic());
  foreach(var id in new[]{2310,8285})Logger.LogInfo($"ASTRAL COLLIDER | item={id} | family={(int)LDB.items.Select(id).prefabDesc.assemblerRecipeType}");
  foreach(var g in LDB.recipes.dataArray.Where(r=>r.Type==ERecipeType.Particle&&!RetiredRecipes.Contains(r.ID)))Logger.LogInfo($"ASTRAL PARTICLE RECIPE | id={g.ID} | unlocked={GameMain.history.RecipeUnlocked(g.ID)} | tech={g.preTech?.ID??0}");
  Logger.LogInfo($"ASTRAL DIAGNOSTICO | contadores por laboratorio={diagnosticLabCounters}; si están desactivados, los contadores de muestra no representan la producción real.");
  foreach(int id in new[]{1992,1993})Logger.LogInfo($"JOSE EXPANSION TECH | id={id} | unlocked={GameMain.history.TechUnlocked(id)}");
  foreach(var r in recipes)Logger.LogInfo($"JOSE RECIPE | id={r.ID} | icon={r.iconSprite!=null} | unlocked={GameMain.history.RecipeUnlocked(r.ID)} | execution={RecipeProto.recipeExecuteData.ContainsKey(r.ID)} | grid={r.GridIndex} | type={(int)r.Type} | hand={r.Handcraft}");
  foreach(var i in items)Logger.LogInfo($"JOSE ITEM | id={i.ID} | icon={i.iconSprite!=null} | inventory={GameMain.mainPlayer.package.GetItemCount(i.ID)} | recipes={i.recipes?.Count??-1}");
  // Icon indices are looked up by raw item or recipe ID, so this block is skipped unless the icon
  // set and both index arrays exist.
  var icons=GameMain.iconSet;if(icons!=null&&icons.itemIconIndex!=null&&icons.recipeIconIndex!=null){foreach(var id in MachineLines.SelectMany(x=>x).Concat(new[]{HorizonOre,NeutronOre,Singularity}))Logger.LogInfo($"JOSE ATLAS | item={id} | index={icons.itemIconIndex[id]}");foreach(var id in BaseAlternatives.Concat(RareAlternatives).Concat(Enumerable.Range(9290,11)).Concat(new[]{9306}))Logger.LogInfo($"JOSE ATLAS | recipe={id} | index={icons.recipeIconIndex[id]}");}
  // Lab pool slots run from 1 up to labCursor-1. A slot whose stored id differs from its index is
  // skipped as unused. Matrix points print 0 when the lab has no served array or the index falls
  // outside it.
  var research=GameMain.history.TechState(Research);Logger.LogInfo($"JOSE RESEARCH | tech1991={GameMain.history.TechUnlocked(Research)} | current={GameMain.history.currentTech} | hash={research.hashUploaded}/{research.hashNeeded} | matricesProducidasEnLabsSesion={MatrixProduced} | puntosMatrizConsumidosEnLabsSesion={ResearchPointsConsumed}");var factory=GameMain.data.localLoadedPlanetFactory;if(factory!=null){var factorySystem=factory.factorySystem;int matrixIndex=Array.IndexOf(LabComponent.matrixIds,Matrix);for(int id=1;id<factorySystem.labCursor;id++){ref var lab=ref factorySystem.labPool[id];if(lab.id!=id)continue;Logger.LogInfo($"JOSE LAB STATE | id={id} | research={lab.researchMode} | recipe={lab.recipeId} | tech={lab.techId} | matrizPuntos={(lab.matrixServed!=null&&matrixIndex<lab.matrixServed.Length?lab.matrixServed[matrixIndex]:0)}");}}
 }
 /// <summary>
 /// Reads the window's private recipe array and current tab by reflection, and acts only when Ready
 /// is set and the shown tab equals the plugin's tab.
 /// </summary>
 internal void Probe(UIReplicatorWindow w){
  if(!Ready)return;var rows=(RecipeProto[])AccessTools.Field(typeof(UIReplicatorWindow),"recipeProtoArray").GetValue(w);int currentType=(int)AccessTools.Field(typeof(UIReplicatorWindow),"currentType").GetValue(w);if(currentType!=tab)return;
  // Slot is the recipe's row index, or -1 if it is absent. uiStates keeps the last slot logged per
  // recipe, so repeated calls with an unchanged layout log nothing.
  foreach(var r in recipes){int actual=-1;for(int i=0;i<rows.Length;i++)if(rows[i]!=null&&rows[i].ID==r.ID){actual=i;break;}if(!uiStates.TryGetValue(r.ID,out var previous)||previous!=actual){uiStates[r.ID]=actual;Logger.LogInfo("JOSE UI | id="+r.ID+" | slot="+actual+" | present="+(actual>=0));}}
 }
 /// <summary>
 /// Clearing Ready stops Probe and any other Ready-gated work. Only the innermost exception message
 /// is kept in initializationFailure, while the log gets the full exception.
 /// </summary>
 internal void Fail(string stage,Exception e){failed=true;Ready=false;initializationFailure=stage+": "+e.GetBaseException().Message;Logger.LogError("JOSE LAB FAIL "+stage+" | "+e);}
 /// <summary>
 /// Detaches the LDBTool callbacks and Harmony patches. Clearing Instance turns UiInfo4512 into a
 /// no-op.
 /// </summary>
 void OnDestroy(){LDBTool.PreAddDataAction-=Register;LDBTool.PostAddDataAction-=Finish;if(harmony!=null)harmony.UnpatchSelf();Instance=null;Ready=false;}
 public string Version => "1.0.0";
 /// <summary>
 /// Host and client must match each other and this plugin's Version exactly.
 /// </summary>
 public bool CheckVersion(string hostVersion,string clientVersion)=>hostVersion==clientVersion&&hostVersion==Version;
 /// <summary>
 /// Write order is marker 2914, difficulty, migration block, force-rare flag. Import reads in this
 /// same order.
 /// </summary>
 public void Export(BinaryWriter w){w.Write(2914);w.Write(Difficulty29B.Current);IngredientMigration37G.Export(w);w.Write(ResourceBalance45.ForceRare);}
 /// <summary>
 /// Marker 2912 carries only the difficulty and resets the migration. 2913 adds the migration
 /// block. 2914 adds the force-rare flag, which stays null for older markers. Any other marker
 /// throws InvalidDataException.
 /// </summary>
 public void Import(BinaryReader r){int marker=r.ReadInt32();if(marker!=2912&&marker!=2913&&marker!=2914)throw new InvalidDataException("Astral29B: formato de dificultad desconocido");Difficulty29B.Apply(r.ReadInt32());if(marker>=2913)IngredientMigration37G.Import(r);else IngredientMigration37G.Reset();ResourceBalance45.SavedForceRare=marker==2914?r.ReadBoolean():(bool?)null;}
 /// <summary>
 /// Runs for saves without this block. Saved state is cleared, and on a non-client the pending
 /// new-world difficulty is applied, or 1 if none is pending.
 /// </summary>
 public void IntoOtherSave(){ResourceBalance45.SavedForceRare=null;IngredientMigration37G.Reset();if(!DifficultyNetwork29B.IsClient)Difficulty29B.Apply(Difficulty29B.NewWorldPending?Difficulty29B.Pending:1);}
 internal static void UiInfo4512(string message)=>Instance?.Logger.LogInfo(message);
 /// <summary>
 /// Mutates GridIndex on proto data in sequence. Later steps overwrite cells set by earlier ones,
 /// so the order of the steps matters.
 /// </summary>
 void ArrangeItems11b(HashSet<int> alternatives){
  int chemistry=TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab2");
  // Material i goes to fuel tab row 1, column i+1. For example, the third material lands at
  // fuelTab*1000+103. Its visible recipes share that cell.
  int[] materials={1801,1802,1803,6216,6217,6244,6245,6241,6242,6243};for(int i=0;i<materials.Length;i++){int id=materials[i];if(RetiredItems.Contains(id))continue;var item=LDB.items.Select(id);if(item==null)continue;item.GridIndex=fuelTab*1000+101+i;foreach(var recipe in VisibleRecipes(id))recipe.GridIndex=item.GridIndex;}
  var chemUsed=new HashSet<int>(LDB.recipes.dataArray.Select(r=>r.GridIndex).Concat(LDB.items.dataArray.Select(i=>i.GridIndex)));
  foreach(var r in LDB.recipes.dataArray.Where(r=>r.GridIndex/1000==chemistry&&!Ours(r)).OrderBy(r=>r.GridIndex)){
   // Scans row-major for the first cell not used by any recipe or item. Each chosen cell is added
   // to chemUsed, so no two repacked recipes collide.
   r.GridIndex=Enumerable.Range(1,9).SelectMany(row=>Enumerable.Range(1,17).Select(col=>chemistry*1000+row*100+col)).First(g=>!chemUsed.Contains(g)&&!LDB.items.dataArray.Any(i=>i.GridIndex==g));chemUsed.Add(r.GridIndex);}
  // Candidates exclude the plugin's own recipes, the chemistry tab and tab 1.
  var ordinary=LDB.recipes.dataArray.Where(r=>!Ours(r)&&r.GridIndex/1000!=chemistry&&r.GridIndex/1000!=1&&!new[]{RetiredItems.Contains(1801)?0:1801,RetiredItems.Contains(1802)?0:1802,RetiredItems.Contains(1803)?0:1803}.Contains(r.GridIndex)).ToArray();
  var natural=LDB.items.dataArray.Where(i=>i.isRaw&&i.GridIndex>0).ToArray();
  // Each inner array lists product IDs in the order their producing recipes should claim cells.
  int[][] rows={new[]{1101,1103,1107,1104,6203,6204,1105,1106,7705,7707,7706,1108,1202,1301,1302},new[]{1203,1204,1205,1407,1405,1406,5003,5001,5002,1120,6220,7019,7018,1000},new[]{6501,6502,6503,7501,7504,7803,1304,1305,7805,7806,1401,1402},new[]{1110,1111,1119,1007,1011,1012,1013,1014,1015,1016,1117,6271,6263},new[]{1208,1122,1127,1209,1403,1125,1503,1131,1143}};
  var reserved=new HashSet<int>{1612,1712,1613,1713,1215,1216,1217,1417};
  // Candidate cells are row*100+column for rows 1–9 and columns 1–17, minus the reserved set.
  int[] ordinaryCells=Enumerable.Range(1,9).SelectMany(row=>Enumerable.Range(1,17).Select(column=>row*100+column)).Where(cell=>!reserved.Contains(cell)).ToArray();
  var occupied=new HashSet<int>();var moved=new HashSet<int>();var movedItems=new HashSet<int>();
  // Producers are sorted so smelting and fractionation come first (false sorts before true), then
  // by ID. The first producer takes the cell already holding a recipe for this product, or else
  // the first free cell. Later producers take the next free cells. A raw product item is placed on
  // that first cell.
  for(int row=0;row<rows.Length;row++)for(int i=0;i<rows[row].Length;i++){int id=rows[row][i];var by=ordinary.Where(r=>r.Results.Contains(id)).OrderBy(r=>r.Type!=ERecipeType.Smelt&&r.Type!=ERecipeType.Fractionate).ThenBy(r=>r.ID).ToArray();var product=natural.FirstOrDefault(x=>x.ID==id);if(by.Length==0)continue;int target=ordinaryCells.FirstOrDefault(g=>ordinary.Any(r=>r.GridIndex==g&&r.Results.Contains(id))),first=target>0?target:ordinaryCells.First(g=>!occupied.Contains(g)),column=first;foreach(var r in by){int to=occupied.Contains(column)?ordinaryCells.First(g=>!occupied.Contains(g)):column;r.GridIndex=to;occupied.Add(to);moved.Add(r.ID);}if(product!=null){product.GridIndex=first;movedItems.Add(id);occupied.Add(first);}}
  // Recipes not placed above fill the remaining free cells, ordered by type and then ID.
  foreach(var r in ordinary.Where(r=>!moved.Contains(r.ID)).OrderBy(r=>(int)r.Type).ThenBy(r=>r.ID)){r.GridIndex=ordinaryCells.First(g=>!occupied.Contains(g));occupied.Add(r.GridIndex);}
  // A raw item not yet placed copies the cell of its first producing recipe, or 0 if it has none.
  foreach(var item in natural.Where(i=>!movedItems.Contains(i.ID)).OrderBy(i=>i.recipes?.Count??0)){var recipe=ordinary.FirstOrDefault(r=>r.Results.Contains(item.ID));item.GridIndex=recipe?.GridIndex??0;}
  // Assumes BaseAlternatives, RareAlternatives and stellarRecipes have matching lengths. They fill
  // rows 16, 17 and 18, and a retired stellar recipe gets cell 0.
  for(int i=0;i<BaseAlternatives.Length;i++){var recipe=LDB.recipes.Select(BaseAlternatives[i]);var item=LDB.items.Select(recipe.Results[0]);recipe.GridIndex=item.GridIndex=1601+i;LDB.recipes.Select(RareAlternatives[i]).GridIndex=1701+i;stellarRecipes[i].GridIndex=RetiredRecipes.Contains(stellarRecipes[i].ID)?0:1801+i;}
  LDB.recipes.Select(70).GridIndex=1612;LDB.recipes.Select(SailRecipe).GridIndex=1712;LDB.recipes.Select(81).GridIndex=1613;LDB.recipes.Select(9330).GridIndex=1713;LDB.items.Select(1501).GridIndex=1612;LDB.items.Select(1502).GridIndex=1613;
  // The three machines fill 1215–1217. For item 1117, only recipes already in tab 1 move with it
  // to 1417.
  int[] machines={1121,6234,6235};for(int i=0;i<machines.Length;i++){int id=machines[i],grid=1215+i;LDB.items.Select(id).GridIndex=grid;foreach(var recipe in VisibleRecipes(id))recipe.GridIndex=grid;}LDB.items.Select(1117).GridIndex=1417;foreach(var recipe in VisibleRecipes(1117).Where(r=>r.GridIndex/1000==1))recipe.GridIndex=1417;
  var order=natural.OrderBy(i=>i.recipes?.Count??0).ToArray();
  var naturalIds=new HashSet<int>(order.Select(i=>i.ID));
  var itemCells=new HashSet<int>(LDB.items.dataArray.Where(x=>x.GridIndex>0).Select(x=>x.GridIndex));
  // Raw items are re-placed, fewest recipes first, into columns 11–17 scanning rows from 9 upward.
  // This overrides the cells given above. For example, the first item gets 911 if no item uses it.
  foreach(var item in order){item.GridIndex=Enumerable.Range(1,9).Reverse().SelectMany(row=>Enumerable.Range(11,7).Select(column=>row*100+column)).First(g=>!itemCells.Contains(g));itemCells.Add(item.GridIndex);}
  LDB.items.Select(Singularity).Name=Text("Matriz de convergencia estelar JOSE");LDB.recipes.Select(9306).Name=Text("Matriz de convergencia estelar JOSE");
 }
 /// <summary>
 /// Recipes and items that are retired do not count as occupying fuel-tab cells.
 /// </summary>
 void EnforceFuelTab20(){
  var materials=new[]{1801,1802,1803,6216,6217,6244,6245,6241,6242,6243};
  var occupied=new HashSet<int>(LDB.recipes.dataArray.Where(r=>r.GridIndex/1000==fuelTab&&!RetiredRecipes.Contains(r.ID)).Select(r=>r.GridIndex).Concat(LDB.items.dataArray.Where(i=>i.GridIndex/1000==fuelTab&&!RetiredItems.Contains(i.ID)).Select(i=>i.GridIndex)));
  foreach(var id in materials){
   var item=LDB.items.Select(id);if(item==null||RetiredItems.Contains(id))continue;
   var recipes=VisibleRecipes(id).ToArray();
   // Recipes already in the fuel tab keep their cells. The others take the first free fuel-tab
   // cell in row-major order.
   foreach(var r in recipes.Where(r=>r.GridIndex/1000!=fuelTab)){
    int target=Enumerable.Range(1,9).SelectMany(row=>Enumerable.Range(1,17).Select(col=>fuelTab*1000+row*100+col)).First(g=>!occupied.Contains(g));
    r.GridIndex=target;occupied.Add(target);
   }
   // An item outside the fuel tab follows its lowest-ID visible recipe. It stays put if it has no
   // such recipe.
   if(item.GridIndex/1000!=fuelTab&&recipes.Length>0)item.GridIndex=recipes[0].GridIndex;
  }
 }
 void PolishTree38(){
  AlignLaboratory37H();AlignConstruction38A();
  // Positions are relative. For example, if tech 1968 sits at (10,20), tech 1901 moves to (14,12).
  TechProto root=LDB.techs.Select(1901),horizon=LDB.techs.Select(1968),precision=LDB.techs.Select(PrecisionTech);root.Position=new Vector2(horizon.Position.x+4f,horizon.Position.y-8f);
  int[] promote={1902,1903,1962,1904,1152};Vector2[] at={new Vector2(precision.Position.x+8f,root.Position.y),new Vector2(precision.Position.x+16f,root.Position.y),new Vector2(root.Position.x+8f,root.Position.y-4f),new Vector2(root.Position.x+8f,root.Position.y-8f),new Vector2(root.Position.x+16f,root.Position.y-8f)};
  for(int i=0;i<promote.Length;i++){var t=LDB.techs.Select(promote[i]);if(t!=null)t.Position=at[i];}
  var orbitalProduction=LDB.techs.Select(1996);
  var orbitalConstruction=LDB.techs.Select(1990);orbitalConstruction.Position=orbitalProduction.Position+new Vector2(4f,-4f);
  // Covers JoseRoot13 through JoseRoot13+35 (36 IDs), plus 1202 and 1901.
  var feature409=new[]{JoseRoot13,JoseRoot13+1,JoseRoot13+2,JoseRoot13+3,JoseRoot13+4,JoseRoot13+5,JoseRoot13+6,JoseRoot13+7,JoseRoot13+8,JoseRoot13+9,JoseRoot13+10,JoseRoot13+11,JoseRoot13+12,JoseRoot13+13,JoseRoot13+14,JoseRoot13+15,JoseRoot13+16,JoseRoot13+17,JoseRoot13+18,JoseRoot13+19,JoseRoot13+20,JoseRoot13+21,JoseRoot13+22,JoseRoot13+23,JoseRoot13+24,JoseRoot13+25,JoseRoot13+26,JoseRoot13+27,JoseRoot13+28,JoseRoot13+29,JoseRoot13+30,JoseRoot13+31,JoseRoot13+32,JoseRoot13+33,JoseRoot13+34,JoseRoot13+35,1202,1901};
  foreach(int id in feature409){var t=LDB.techs.Select(id);if(t==null||t.PreTechsMax)continue;
   // Techs with PreTechsMax are left alone. Otherwise a fixed map picks the parent for some IDs,
   // and the rest take the in-range parent furthest right among those left of the tech. A choice
   // not in Parents32's list falls back to no explicit parent. Every other parent becomes
   // implicit.
   var parents=Parents32(t);int parent=0;if(id==1996)parent=1502;else if(id==1990)parent=1996;else if(id==1202)parent=Research;else if(id==1901)parent=1968;else if(id==PrecisionTech)parent=1969;else if(id==1966)parent=1965;else if(id!=JoseRoot13)parent=parents.Where(p=>p>=JoseRoot13&&p<=EquipmentTech&&LDB.techs.Select(p)!=null&&LDB.techs.Select(p).Position.x<t.Position.x).OrderByDescending(p=>LDB.techs.Select(p).Position.x).FirstOrDefault();if(parent!=0&&!parents.Contains(parent))parent=0;t.PreTechs=parent==0?new int[0]:new[]{parent};t.PreTechsImplicit=parents.Where(p=>p!=parent).ToArray();}
  TreeEntrance38B.AlignAndConnect();
  // Every tech's post-tech array is cleared after the prerequisites change.
  foreach(var t in LDB.techs.dataArray)t.postTechArray=null;
 }
 /// <summary>
 /// Matches recipes that pass CatalogGrid21a, have exactly one result equal to the item and are not
 /// retired. Ordering by ID makes the first element the lowest-ID recipe.
 /// </summary>
 static IEnumerable<RecipeProto> VisibleRecipes(int itemId)=>LDB.recipes.dataArray.Where(r=>Plugin.CatalogGrid21a(r.GridIndex)&&r.Results.Length==1&&r.Results[0]==itemId&&!RetiredRecipes.Contains(r.ID)).OrderBy(r=>r.ID);
}
}
