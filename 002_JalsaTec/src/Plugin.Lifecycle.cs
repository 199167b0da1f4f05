/*
 * Registers custom recipes, then runs a long post-load pass that finalizes items, recipes, veins,
 * icons and technologies and checks them, handing any thrown error to Fail. It also stretches the
 * foundry model vertically and loads PNG icons as 80x80 sprites. The recipes list filled by
 * AddRecipe is read by Finish, Sync and the kits. Ready is set only at the end of a successful
 * Finish and gates per-frame work in Update. Update starts a full Sync whenever the game data
 * object changes, and it handles hotkeys for the kits, research queueing and reports.
 */
using BepInEx;
using BepInEx.Configuration;
using crecheng.DSPModSave;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using xiaoye97;
using CommonAPI;
using NebulaAPI.Interfaces;
using NebulaAPI.Networking;
namespace JalsaTec {
public sealed partial class Plugin:BaseUnityPlugin,IModCanSave,IMultiplayerModWithSettings{
   /// <summary>
   /// The grid slot is tab*1000+slot, so tab 3 with slot 105 gives 3105; only recipes 9252, 9253
   /// and 9255 are marked Explicit. PowerFactor is found by reflection, so if RecipeProto lacks
   /// that field, registration stops with an exception. The check after PreAddProto rejects any
   /// change to the ID or grid slot made during registration.
   /// </summary>
   void AddRecipe(int id,string name,int slot,int type,bool hand,int[] inputs,int[] counts,int output,int count,int ticks){var recipe=new RecipeProto{ID=id,Name=Text(name),Description=Text("Receta experimental JOSE. Sin balance definitivo."),Type=(ERecipeType)type,Handcraft=hand,Explicit=id==9252||id==9253||id==9255,TimeSpend=ticks,GridIndex=tab*1000+slot,Items=inputs,ItemCounts=counts,Results=new[]{output},ResultCounts=new[]{count},IconPath="",IconTag="jose-recipe-"+id,NonProductive=true};var powerFactor=AccessTools.Field(typeof(RecipeProto),"PowerFactor");if(powerFactor==null)throw new InvalidOperationException("Falta preloader Genesis.");powerFactor.SetValue(recipe,1);LDBTool.PreAddProto(recipe);if(recipe.ID!=id||recipe.GridIndex!=tab*1000+slot)throw new InvalidOperationException("LDBTool remapeo receta/grid "+id);recipes.Add(recipe);}
   /// <summary>
   /// Returns at once if loading already failed. The root tech gains every non-retired recipe whose
   /// RecipeTech is InitialTech. Distinct keeps repeated runs from duplicating unlocks or child
   /// techs, and a null postTechArray is treated as empty.
   /// </summary>
   void Finish(){if(failed)return;try{PowerBalance21.CaptureGenesis();CaptureGenesisTree13();ApplyIndustryPolicy();RepairCatalog29();LabBridge.ExtendCatalog();var root=LDB.techs.Select(InitialTech);if(!LDB.techs.Exist(InitialTech))throw new InvalidOperationException("Falta tech1941.");root.UnlockRecipes=root.UnlockRecipes.Concat(recipes.Where(r=>RecipeTech(r.ID)==InitialTech&&!RetiredRecipes.Contains(r.ID)).Select(r=>r.ID)).Distinct().ToArray();root.postTechArray=(root.postTechArray??new TechProto[0]).Concat(new[]{technology,extraTechs[0]}).Distinct().ToArray();
   // Sets x to 13 and y to 3 below the largest y among techs under ID 2000, excluding Research,
   // 1992 and 1993. A largest y of 40 gives 43.
   technology.Position=new Vector2(13f,LDB.techs.dataArray.Where(t=>t.ID!=Research&&t.ID!=1992&&t.ID!=1993&&t.ID<2000).Max(t=>t.Position.y)+3f);
    // The root is preloaded again after its arrays change, so its cached data matches them.
    root.Preload2();technology.Preload();technology.Preload2();FinishExpansionTechs();
 // recipes and rawMats are cleared so Preload rebuilds them. A PNG override may replace the icon,
 // and a null icon aborts. The final sprite reuses the same texture and rect with a centered
 // pivot, written to the private field by reflection.
 foreach(var item in items){ item.recipes=null;item.rawMats=null;item.Preload(Array.IndexOf(LDB.items.dataArray,item));string resource;if(IconNames.TryGetValue(item.ID,out resource))ApplyPng(item,resource);if(item.iconSprite==null)throw new InvalidOperationException("Icono nulo item "+item.ID);var source=item.iconSprite;var png=Sprite.Create(source.texture,source.rect,new Vector2(.5f,.5f),source.pixelsPerUnit);AccessTools.Field(typeof(ItemProto),"_iconSprite").SetValue(item,png);}
 // Each pair is a vein ID and the item it must mine. A missing or mismatched vein aborts, and
 // otherwise both vein icon fields take that item's sprite.
 foreach(var mine in new[]{new[]{21,Mineral},new[]{22,Aurorite},new[]{23,HorizonOre},new[]{24,NeutronOre}}){var vein=LDB.veins.Select(mine[0]);if(vein==null||vein.MiningItem!=mine[1])throw new InvalidOperationException("Falta Genesis Expansion09: veta "+mine[0]);var icon=LDB.items.Select(mine[1]).iconSprite;AccessTools.Field(typeof(VeinProto),"_iconSprite").SetValue(vein,icon);AccessTools.Field(typeof(VeinProto),"_iconSprite80px").SetValue(vein,icon);}
  WorldResources29B.Finish();
  ApplyBuildingIconColors();
 // Every input and result ID of every recipe must exist as an item.
 foreach(var recipe in recipes){foreach(var id in recipe.Items.Concat(recipe.Results))if(!LDB.items.Exist(id))throw new InvalidOperationException("Ingrediente/resultado inexistente "+id);
    // preTech is resolved from RecipeTech. A positive GridIndex shared with any other recipe
    // aborts, while 0 is exempt.
    recipe.Preload(Array.IndexOf(LDB.recipes.dataArray,recipe));ApplyMegaIcon21(recipe);recipe.preTech=LDB.techs.Select(RecipeTech(recipe.ID));if(recipe.iconSprite==null)throw new InvalidOperationException("Icono nulo receta "+recipe.ID);if(recipe.GridIndex>0&&LDB.recipes.dataArray.Any(other=>other.ID!=recipe.ID&&other.GridIndex==recipe.GridIndex))throw new InvalidOperationException("Colision grid "+recipe.GridIndex);}
 // The Matrix item's main recipe must be recipe 9254.
 if(LDB.items.Select(Matrix).maincraft==null||LDB.items.Select(Matrix).maincraft.ID!=9254)throw new InvalidOperationException("La matriz no tiene maincraft9254.");
  // An appearance failure is only logged as a warning and does not stop Finish.
  try{ApplyFoundryAppearance();}catch(Exception appearanceError){Logger.LogWarning("JOSE ASPECTO | "+appearanceError);}
ConfigureIndustryModels();ConfigureProgressionModels();Industry35B.Configure();PowerBalance21.Apply();ConfigureArms29();ConfigureWells29B();Comfort34C.ConfigureMining();
     // Several of these catalog passes run again in Sync for each new game data. RepairCatalog29
     // and RecipeUses11e.Rebuild each run twice here, and the tech node cache is rebuilt last.
     ApplyPresentationIcons();BeltAppearance.ConfigureMaterials();VerticalCompatibility19.TryConfigure(s=>Logger.LogInfo(s),s=>Logger.LogWarning(s));HideExternalTowers21a();RepairCatalog29();ValidateIndustry();RecipeUses11e.Rebuild();LayoutEditor.ApplySaved();EnforceTritium32();RestoreGenesisTree13();RestoreDefenseCatalog13();EnforceFuelTab20();MoveCarrierToMega21a();RecipeUses11e.Rebuild();TechEditor.Finish();TreeConnections38A.Normalize();ApplyResearchBalance34B();ApplyResearch37C();AstralBranding23.Apply();TierAccess35B.Configure();TechIcons22.ApplyCatalog();ValidateDrive20();StackSizes16.ApplyCatalog();TrialTiming35.Apply();ApplyRelease40();ApplyProgression410();ApplyRelease42();EightRows403.NormalizeCatalog();English36B.ApplyCatalog();Release43.ApplyCatalog();Release44.ApplyCatalog();Release45.ApplyCatalog();Cosmic46.Apply();Release47.Apply();TechnologyLayout455.Apply();Release42.FuelDescriptions();MatrixMilestones410.Register();BuildMenu40.Configure();TechNodeCache401.Rebuild(LDB.techs.dataArray);
  TechEditor.Export(Path.Combine(TechEditor.Folder,"catalogo.json"));
  // Ready becomes true only after every step above succeeded. Any exception in the try reaches
  // Fail tagged POST.
  Ready=true;Difficulty29B.CaptureNormal();Logger.LogInfo("ASTRAL READY | matrices="+string.Join(",",LabComponent.matrixIds)+" | Ciencia Jose: 20 azules; fotonica -> gravitonica -> multicolor");}catch(Exception error){Fail("POST",error);}}
    /// <summary>
    /// Returns silently if the foundry item is missing or uses another model. Readable meshes are
    /// copied and stretched by y' = minY + (y - minY) * 1.25, so the base stays put: with minY 0, y
    /// 4 becomes 5. Normal y is divided by 1.25 and renormalized to match the stretch. Normals are
    /// kept only when their count equals the vertex count.
    /// </summary>
    void ApplyFoundryAppearance(){var item=LDB.items.Select(Foundry);if(item==null||item.ModelIndex!=FoundryModel)return;var model=LDB.models.Select(FoundryModel);var desc=model.prefabDesc;if(desc==null||desc.lodMeshes==null||desc.lodMaterials==null)throw new InvalidOperationException("El modelo de la fundicion no tiene mallas o materiales LOD.");var meshes=(Mesh[])desc.lodMeshes.Clone();var materials=(Material[][])desc.lodMaterials.Clone();int changed=0;for(int i=0;i<meshes.Length;i++){var source=meshes[i];if(source==null||!source.isReadable)continue;var copy=UnityEngine.Object.Instantiate(source);var vertices=copy.vertices;var normals=copy.normals;float minY=source.bounds.min.y;for(int v=0;v<vertices.Length;v++)vertices[v].y=minY+(vertices[v].y-minY)*1.25f;for(int n=0;n<normals.Length;n++){normals[n].y/=1.25f;normals[n]=normals[n].normalized;}copy.vertices=vertices;if(normals.Length==vertices.Length)copy.normals=normals;copy.RecalculateBounds();meshes[i]=copy;changed++;}
// Slot arrays are cloned before their entries are replaced. Entry 0 of each slot gets a dark
// blue-gray and later entries a light blue, and only materials with a _Color property change.
for(int slot=0;slot<materials.Length;slot++){if(materials[slot]==null)continue;materials[slot]=(Material[])materials[slot].Clone();for(int entry=0;entry<materials[slot].Length;entry++){var source=materials[slot][entry];if(source==null||!source.HasProperty("_Color"))continue;var copy=new Material(source);copy.SetColor("_Color",entry==0?new Color(.32f,.36f,.42f):new Color(.48f,.82f,1f));materials[slot][entry]=copy;}}
// Each buffer holds vertexSize floats per vertex. A size under 3, or a length that is not a
// multiple of it, aborts.
var vertas=desc.lodVertas==null?null:(VertaBuffer[])desc.lodVertas.Clone();int animations=0;if(vertas!=null)for(int buffer=0;buffer<vertas.Length;buffer++){var verta=vertas[buffer];if(verta==null||verta.dataLength==0)continue;int size=verta.vertexSize;if(size<3||verta.dataLength%size!=0)throw new InvalidOperationException("Formato de animacion no reconocido.");
 // CPU data is used when its length matches, otherwise the GPU buffer is read back; with neither,
 // the method throws.
 float[] values=new float[verta.dataLength];if(verta.data!=null&&verta.data.Length==values.Length)Array.Copy(verta.data,values,values.Length);else if(verta.cbuffer!=null)verta.cbuffer.GetData(values);else throw new InvalidOperationException("Animacion sin datos CPU ni GPU.");
   // The base height comes from the matching LOD mesh, which is still unscaled in desc, and is 0
   // when there is none.
   float minY=buffer<desc.lodMeshes.Length&&desc.lodMeshes[buffer]!=null?desc.lodMeshes[buffer].bounds.min.y:0f;
   // Float 1 of each vertex is y and gets the same stretch as the meshes. When the size is at
   // least 6, floats 3 to 5 are a normal adjusted like the mesh normals.
   for(int v=0;v<values.Length;v+=size){values[v+1]=minY+(values[v+1]-minY)*1.25f;if(size>=6){Vector3 normal=new Vector3(values[v+3],values[v+4]/1.25f,values[v+5]).normalized;values[v+3]=normal.x;values[v+4]=normal.y;values[v+5]=normal.z;}}
   // The new buffer keeps the source's vertex type, vertex count and frame count before the scaled
   // data is uploaded.
   var copy=new VertaBuffer();copy.Expand(verta.vertexType,verta.vertexCount,verta.frameCount);Array.Copy(values,copy.data,values.Length);copy.SetBufferData();vertas[buffer]=copy;animations++;}
   desc.lodVertas=vertas;Logger.LogInfo("JOSE ALTURA | animaciones escaladas="+animations);
    // Only the vertas loop throws, and it runs before any assignment to desc, so an error there
    // leaves the model untouched.
    desc.lodMeshes=meshes;desc.lodMaterials=materials;Logger.LogInfo("JOSE ASPECTO | mallas escaladas="+changed);}
internal static Sprite LoadIconPng(string name){
// An embedded resource named with the JOSE11 prefix wins over the file in IconFolder. Data over 8
// MB is rejected.
string filePath=Path.Combine(IconFolder,name);byte[] bytes;using(var resource=typeof(Plugin).Assembly.GetManifestResourceStream("JOSE11."+name)){if(resource!=null){using(var memory=new MemoryStream()){resource.CopyTo(memory);bytes=memory.ToArray();}}else bytes=File.ReadAllBytes(filePath);}if(bytes.Length>8*1024*1024)throw new InvalidOperationException("PNG mayor de 8 MB.");
Texture2D loaded=new Texture2D(2,2,TextureFormat.RGBA32,false);
// Accepts 1 to 2048 pixels per side. Other sizes are resampled to 80x80 at pixel centers, so
// column 0 samples u = 0.5/80. Non-RGBA32 results are converted. Intermediate textures are
// destroyed, and on any failure the texture is destroyed and the error rethrown.
try{if(!(ImageConversion.LoadImage(loaded,bytes,false)&&loaded.width>=1&&loaded.height>=1&&loaded.width<=2048&&loaded.height<=2048))throw new InvalidOperationException("Invalid icon PNG dimensions.");if(loaded.width!=80||loaded.height!=80){var unscaled=loaded;loaded=new Texture2D(80,80,TextureFormat.RGBA32,false);try{var pixels=new Color[80*80];for(int y=0;y<80;y++)for(int x=0;x<80;x++)pixels[y*80+x]=unscaled.GetPixelBilinear((x+.5f)/80f,(y+.5f)/80f);loaded.SetPixels(pixels);loaded.Apply(false,false);}finally{UnityEngine.Object.Destroy(unscaled);}}if(loaded.format!=TextureFormat.RGBA32){var source=loaded;loaded=new Texture2D(80,80,TextureFormat.RGBA32,false);try{loaded.SetPixels32(source.GetPixels32());loaded.Apply(false,false);}finally{UnityEngine.Object.Destroy(source);}}loaded.filterMode=FilterMode.Bilinear;loaded.wrapMode=TextureWrapMode.Clamp;return Sprite.Create(loaded,new Rect(0,0,80,80),new Vector2(.5f,.5f),100f);}
catch{UnityEngine.Object.Destroy(loaded);throw;}}
/// <summary>
/// A load failure is only logged, and the item keeps whatever sprite it had.
/// </summary>
void ApplyPng(ItemProto item,string name){try{var sprite=LoadIconPng(name);AccessTools.Field(typeof(ItemProto),"_iconSprite").SetValue(item,sprite);Logger.LogInfo("JOSE ICON | item="+item.ID+" | PNG="+name+" | format="+sprite.texture.format);}catch(Exception error){Logger.LogWarning("JOSE ICON fallback | "+name+" | "+error.Message);}}
   void Update(){
  // After a failure, the message box shows once, and only inside a running game with a player
  // outside the menu demo. Every later frame returns here.
  if(failed){if(!initializationWarningShown&&GameMain.isRunning&&GameMain.mainPlayer!=null&&!DSPGame.IsMenuDemo&&DSPGame.LoadDemoIndex<=0){initializationWarningShown=true;UIMessageBox.Show(MellatiaLocalization.L10n.Text("Astral initialization failed"),MellatiaLocalization.L10n.Text("Astral did not finish loading. Fast Start and other Astral features are unavailable. See the first JOSE LAB FAIL in BepInEx/LogOutput.log.")+"\n\n"+initializationFailure,MellatiaLocalization.L10n.Text("OK"),1);}return;}
     if(Ready)Release45.Tick();
     // A new GameMain.data reference resets both counters and runs Sync once. Kit hotkeys work
     // only when development keys are allowed. Errors go to Fail tagged PARTIDA and end the frame.
     AstralLocalization.Tick();if(!Ready||failed||!GameMain.isRunning||GameMain.mainPlayer==null||GameMain.history==null||DSPGame.IsMenuDemo||DSPGame.LoadDemoIndex>0)return;try{if(!ReferenceEquals(observed,GameMain.data)){observed=GameMain.data;MatrixProduced=0;ResearchPointsConsumed=0;Sync();Logger.LogInfo("ASTRAL26 | partida sincronizada. F9 genera el informe detallado.");}if(DevelopmentKeys37G.Allowed()&&kit.IsDown())GiveKit();if(DevelopmentKeys37G.Allowed()&&industryKit.IsDown())GiveIndustryKit();if(queue.IsDown())QueueNextResearch();IngredientMigration37G.Deliver();}catch(Exception error){Fail("PARTIDA",error);return;}
        // The report key sits outside the try because ReportSafely441 guards itself.
        if(report.IsDown())ReportSafely441();}
    void Sync(){
  FastStart29F.FinishPending();
  // Reapplies catalog passes, then per-save state from history, machine speeds and mining. The
  // final loop unlocks each non-retired recipe whose tech is already researched.
  Industry35B.RefreshExisting();TierAccess35B.RegisterAll();ApplyRelease42();EightRows403.NormalizeCatalog();English36B.ApplyCatalog();Release43.ApplyCatalog();Release44.ApplyCatalog();Release45.ApplyCatalog();Cosmic46.Apply();Release47.Apply();TechnologyLayout455.Apply();Release42.FuelDescriptions();MatrixMilestones410.Register();BuildMenu40.Configure();TechNodeCache401.Rebuild(LDB.techs.dataArray);SailLifetime43.Sync(GameMain.history);Difficulty29B.Apply(Difficulty29B.Current);Difficulty29B.NewWorldPending=false;StackSizes16.ApplyCatalog();StackSizes16.RefreshStorage(GameMain.mainPlayer.package);SyncDriveStates32(GameMain.history,GameMain.mainPlayer.mecha);SyncIndustry33(GameMain.history);SyncAstralScience26(GameMain.history);ResearchBalance34B.Sync(GameMain.history);ResearchPacing40.Sync(GameMain.history);SyncResearch35C(GameMain.history);SyncRelease37C(GameMain.history);PowerBalance21.RefreshAll();RefreshMachineSpeeds29();foreach(var factory in GameMain.data.factories)Comfort34C.RefreshMining(factory?.factorySystem);DiagnosticGuard441.Run(PowerBalance21.Report,error=>Logger.LogWarning("ASTRAL ENERGY REPORT FAILED | "+error));foreach(var r in recipes)if(!RetiredRecipes.Contains(r.ID)&&GameMain.history.TechUnlocked(RecipeTech(r.ID))&&!GameMain.history.RecipeUnlocked(r.ID))GameMain.history.UnlockRecipe(r.ID);}
     void GiveIndustryKit(){
             // Unlocks recipes 9290 through 9300, skipping retired ones.
             foreach(int id in Enumerable.Range(9290,11))if(!RetiredRecipes.Contains(id))GameMain.history.UnlockRecipe(id);
             // Items 2001, 2002, 2003, 8273 and 8274 come in stacks of 200, all others in 8, after
             // each item's main recipe is unlocked.
             foreach(int item in MachineLines.SelectMany(x=>x).Concat(new[]{2902,3008})){var proto=LDB.items.Select(item);if(proto.maincraft!=null)GameMain.history.UnlockRecipe(proto.maincraft.ID);int received=GameMain.mainPlayer.TryAddItemToPackage(item,item is 2001 or 2002 or 2003 or 8273 or 8274?200:8,0,true);Logger.LogInfo("JOSE INDUSTRY KIT | item="+item+" | received="+received);}
 // Six sample items are added three of each.
 foreach(int r in RareAlternatives)GameMain.history.UnlockRecipe(r);GameMain.history.UnlockRecipe(9306);GiveSession10Samples();foreach(int item in new[]{HorizonOre,NeutronOre,Singularity,8280,8281,Matrix}){int received=GameMain.mainPlayer.TryAddItemToPackage(item,3,0,true);Logger.LogInfo("JOSE09r muestra | item="+item+" | recibido="+received);}
                        UIRealtimeTip.Popup(MellatiaLocalization.L10n.Text("Astral: industrial test kit granted. Unlock the building recipes to test upgrades with U."),true,0);
        }
     /// <summary>
     /// items and counts are parallel arrays of 15 entries. A missing item throws to Update's
     /// handler, and buildable items get their main recipe unlocked. ReportSafely441 turns any
     /// report error into a warning and a popup so play continues.
     /// </summary>
     void GiveKit(){int[] items={1005,6203,6201,1202,1001,1101,2302,2303,2301,2901,2001,2011,2101,2201,2203};int[] counts={400,200,100,200,100,200,3,3,3,6,200,40,6,12,8};for(int i=0;i<items.Length;i++){if(!LDB.items.Exist(items[i]))throw new InvalidOperationException("Falta kit item "+items[i]);var itemProto=LDB.items.Select(items[i]);if(itemProto.CanBuild&&itemProto.maincraft!=null&&!GameMain.history.RecipeUnlocked(itemProto.maincraft.ID))GameMain.history.UnlockRecipe(itemProto.maincraft.ID);int received=GameMain.mainPlayer.TryAddItemToPackage(items[i],counts[i],0,true);Logger.LogInfo("JOSE KIT | id="+items[i]+" | recibido="+received+"/"+counts[i]);}UIRealtimeTip.Popup(MellatiaLocalization.L10n.Text("Astral: test kit granted. Mine Aurite to begin the production chain."),true,0);}void ReportSafely441(){DiagnosticGuard441.Run(()=>{Report();UIRealtimeTip.Popup(MellatiaLocalization.L10n.Text("Astral: diagnostic report written to LogOutput.log."),true,0);},error=>{Logger.LogWarning("ASTRAL DIAGNOSTIC FAILED | gameplay remains active | "+error);UIRealtimeTip.Popup(MellatiaLocalization.L10n.Text("Astral: diagnostic failed. Gameplay remains active. See LogOutput.log."),true,0);});}}}
