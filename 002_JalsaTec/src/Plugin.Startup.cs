/*
 * Registers and wires up the plugin's custom content for the game's data tables: items, recipes,
 * technologies, machines and recipe-grid placement. Awake checks for the GenesisBook dependency,
 * creates one Harmony instance, registers the build tabs, installs the patch classes and hooks
 * Register and Finish into LDBTool's pre- and post-add events. Register fails early if any
 * reserved ID is already taken, then builds the base content and calls the Register* groups in a
 * fixed order. Both Register and RegisterIndustry29B read the newest item back from the shared
 * items list, which AddItem appends to. RecipeOwners, RetiredRecipes and RetiredItems are shared
 * state: Register methods fill them, and ArrangeIndustry29B and the tech setup read them.
 */
using BepInEx;
using BepInDependency=BepInEx.BepInDependency;
using BepInEx.Bootstrap;
using MellatiaLocalization;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using UnityEngine;
namespace JalsaTec {
public sealed partial class Plugin:BaseUnityPlugin,crecheng.DSPModSave.IModCanSave,NebulaAPI.Interfaces.IMultiplayerModWithSettings,NebulaAPI.Interfaces.IMultiplayerMod{
 /// <summary>
 /// Checks that the twelve item IDs starting at GermaniumOre29B and techs 1980 to 1987 are all
 /// free, throwing on the first clash. All eight techs are then created with the same title;
 /// ApplyIndustryScience29B later gives each one its own name, prerequisites, cost and unlocks
 /// through ConfigureTech14.
 /// </summary>
 void RegisterIndustry29B(){foreach(int i in Enumerable.Range(GermaniumOre29B,12))if(LDB.items.Exist(i))throw new InvalidOperationException("Astral29B item ocupado "+i);foreach(int i in Enumerable.Range(1980,8)){if(LDB.techs.Exist(i))throw new InvalidOperationException("Astral29B ciencia ocupada "+i);RegisterTech(i,"Industria cibernética",new[]{JoseRoot13},new[]{Matrix},new int[0]);}
 // Each pair holds an ore ID. Right after AddItem, items[items.Count-1] is that ore, because
 // AddItem appends. PreTechOverride is then set to 1, replacing the InitialTech value AddItem set.
 // The ore's name and a longer description also go into AstralBranding23.
 foreach(int[] z in new[]{new[]{GermaniumOre29B,25},new[]{ZirconOre29B,26}}){AddItem(z[0],z[0]==GermaniumOre29B?"Germanita":"Circonita",z[0]==GermaniumOre29B?"Germanita: mena rosa de planetas secundarios del sistema natal.":"Circonita: mena turquesa de sistemas exteriores; depósitos pequeños en aproximadamente uno de cada tres sistemas exteriores elegibles.","Icons/ItemRecipe/iron-ore",818,1,Color.cyan);items[items.Count-1].PreTechOverride=1;IconNames[z[0]]=z[0]==GermaniumOre29B?"germanita29b.png":"circonita29b.png";AstralBranding23.Names[z[0]]=items[items.Count-1].Name;AstralBranding23.Descriptions[z[0]]=z[0]==GermaniumOre29B?"Germanita rosa de planetas secundarios del sistema natal; comparte sistema con silicio y titanio.":"Circonita turquesa de exploración interestelar; depósitos pequeños en aproximadamente uno de cada tres sistemas exteriores elegibles; nunca en el sistema natal.";}
 // The fifth argument is the recipe ID and the last is the owning tech; for example,
 // ConfigureTech14 for 1980 lists recipe 9400 in its unlocks.
 AddMaterial29(Germanium29B,"Germanio refinado","Semiconductor para obleas y controladores optoelectrónicos.","germanio29b.png",9400,1,false,new[]{GermaniumOre29B},new[]{2},1,180,1980);
 AddMaterial29(Zirconium29B,"Circonio refinado","Metal refractario para aleaciones, revestimientos y maquinaria.","circonio29b.png",9401,1,false,new[]{ZirconOre29B},new[]{2},1,180,1980);
 // Mercury29B is used here as an input by ID even though its own material is registered a few
 // lines below.
 AddMaterial29(Wafer29B,"Oblea optoelectrónica","Sustrato de germanio con tratamiento de mercurio para controladores avanzados.","oblea29b.png",9402,4,false,new[]{Germanium29B,Glass29,Mercury29B},new[]{2,1,1},4,360,1983);
 AddMaterial29(Controller29B,"Controlador fotointegrado","Circuitería de germanio complementaria a los procesadores ópticos de Genesis.","controlador29b.png",9403,4,false,new[]{Wafer29B,RadiometricCircuit29A,8262},new[]{2,1,1},2,360,1984);
 AddMaterial29(Refractory29B,"Cerámica magmática","Refractario térmico para hornos avanzados. Se obtiene con magma y cerámica aislante nebulítica.","refractario29b.png",9404,1,false,new[]{Magma29B,Insulator29},new[]{4,2},4,360,1981);
 // items.Last() is the item AddMaterial29 just created, so the fluid flag lands on mercury and, on
 // the next line, on magma.
 AddMaterial29(Mercury29B,"Mercurio","Metal líquido para obleas y controladores; su ruta de recuperación industrial sirve de respaldo cuando no hay un depósito accesible.","mercurio29b.png",9405,2,false,new[]{6222,Additive29,1000},new[]{2,1,4},2,600,1983);items.Last().IsFluid=true;
 AddMaterial29(Magma29B,"Magma","Fluido térmico con una ruta sintética de respaldo cuando no haya un depósito accesible.","magma29b.png",9406,1,false,new[]{1005,NebCon29,1109},new[]{8,2,2},4,720,1981);items.Last().IsFluid=true;
 AddMaterial29(ZirconAlloy29B,"Aleación de circonio","Aleación estructural de circonio, titanio y aluminio para maquinaria y logística avanzada.","aleacion-circonio29b.png",9407,1,false,new[]{Zirconium29B,1106,6203},new[]{2,1,1},4,240,1981);
 // Typing the item as a matrix lets it serve as a research cost. Techs 1986 and 1987 and the
 // singularity tech spend it later in ApplyIndustryScience29B.
 AddMaterial29(CyberMatrix29B,"Matriz cibernética","Ciencia de computación neuromórfica. Conecta la electrónica planetaria con la convergencia estelar.","cibernetica29b.png",9408,15,false,new[]{NeuroChip29B,Alloy,Matrix},new[]{1,1,1},2,480,1985);items.Last().Type=EItemType.Matrix;
 AddMaterial29(NeuroChip29B,"Procesador neuromórfico","Procesador superior al chip cuántico, para ciencia cibernética, instrumentación y maquinaria de precisión.","neuromorfico29b.png",9409,4,false,new[]{1305,Controller29B,Wafer29B},new[]{1,2,2},2,600,1984);
 // Register adds 9410, 9411 and 9416 to RetiredRecipes after this method returns, so
 // ArrangeIndustry29B gives them grid index 0. Alternative 9417 is not retired.
 ActinideAlternative29A(9410,"Recuperación de germanita",new[]{1003,ActinicGlass29A},new[]{8,1},GermaniumOre29B,2,600,1980,2);
 ActinideAlternative29A(9411,"Recuperación de circonita",new[]{1005,1106,Additive29},new[]{10,2,1},ZirconOre29B,2,600,1980,1);
 ActinideAlternative29A(9416,"Componente mecánico sofisticado — Cibernético",new[]{NeuroChip29B,ZirconAlloy29B,6502},new[]{1,2,2},6503,4,600,1986,4);
 ActinideAlternative29A(9417,"Horno preciso — Termocibernético",new[]{8271,Refractory29B,ZirconAlloy29B,NeuroChip29B},new[]{1,8,8,2},8272,1,720,1987,4);
 AddMachine(8372,861,2308,"Pozo magmático",818,9412,new[]{2308,ZirconAlloy29B,ThoriumCeramic29A},new[]{1,8,4},1982,1,2307);IconNames[8372]="pozo-magma29b.png";AstralBranding23.Names[8372]="Pozo magmático";AstralBranding23.Descriptions[8372]="Extracción geotérmica de bajo caudal en planetas volcánicos con reservorio. Selecciona la receta de extracción en el edificio.";
 AddMachine(8373,862,2308,"Pozo de mercurio",818,9413,new[]{2308,ZirconAlloy29B,ActinicGlass29A},new[]{1,8,4},1983,1,2307);IconNames[8373]="pozo-mercurio29b.png";AstralBranding23.Names[8373]="Pozo de mercurio";AstralBranding23.Descriptions[8373]="Extrae mercurio de reservorios planetarios. Fuera de un planeta adecuado no produce; la recuperación química sigue disponible.";
 // The 41 here and the 42 below match the assemblerRecipeType values ConfigureWells29B gives wells
 // 8372 and 8373. Explicit makes ArrangeIndustry29B leave the magma item's grid slot alone.
 AddRecipe(9414,"Extracción geotérmica de magma",818,41,false,new int[0],new int[0],Magma29B,4,600);RecipeOwners[9414]=1982;recipes.Last().Explicit=true;
 AddRecipe(9415,"Extracción de mercurio",818,42,false,new int[0],new int[0],Mercury29B,2,600);RecipeOwners[9415]=1983;recipes.Last().Explicit=true;
 // Recipe 9406, the synthetic magma route, is reassigned from tech 1981 to 1982, which
 // ConfigureTech14 unlocks with 9406.
 RetiredItems.UnionWith(new[]{8372,8373});RetiredRecipes.UnionWith(new[]{9381,9369,9412,9413,9414,9415,9418,9419,9420,9421});RecipeOwners[9406]=1982;WorldResources29B.RegisterVeins();}
 void ApplyIndustry29B(){
 // Existing recipes are rewritten to consume the new materials, each given new inputs, counts and
 // a craft time. For example, 9306 now also needs CyberMatrix29B.
 ChangeRecipe(9280,new[]{2304,6502,8263},new[]{1,8,4},540);ChangeRecipe(9281,new[]{2315,Refractory29B,8265},new[]{1,6,3},540);ChangeRecipe(9306,new[]{Matrix,EclipsedPhoton25,OverchargedGravity25,CyberMatrix29B},new[]{1,1,1,1},540);
 ChangeRecipe(9294,new[]{1106,1117,Zirconium29B},new[]{2,1,1},240);ChangeRecipe(9296,new[]{Glass29,ZirconAlloy29B,8262},new[]{1,1,1},180);ChangeRecipe(9297,new[]{Zirconium29B,8258,1123},new[]{1,1,2},360);ChangeRecipe(9298,new[]{Controller29B,ZirconAlloy29B,1302},new[]{1,1,2},240);
 // Recipes 71, 72 and 522 are passed 1107 and Alloy; recipe 775 is passed 1110 and Glass29.
 foreach(int id in new[]{71,72,522})Substitute29(id,1107,Alloy);Substitute29(775,1110,Glass29);}
 /// <summary>
 /// y is the caller's base height. The techs sit in two rows at y-48 and y-54, with x stepping by 4
 /// from 29 to 57.
 /// </summary>
 void ApplyIndustryScience29B(float y){
 // Besides explicit prerequisite 1970, tech 1980 gets 2902 as its only implicit prerequisite,
 // replacing any existing list.
 ConfigureTech14(1980,"Mineralogía de semiconductores",new[]{1970},new[]{Photon,6002},new[]{150,100},new[]{9400},29,y-48,"Germanio del sistema natal; las recetas de circonio se reservan para la fase de exploración.");LDB.techs.Select(1980).PreTechsImplicit=new[]{2902};
 ConfigureTech14(1981,"Metalurgia refractaria",new[]{1980,1402},new[]{Gravity,6003},new[]{150,100},new[]{9404},33,y-48,"Aleación estructural, magma sintético y cerámica térmica antes de construir el horno IV.");
 ConfigureTech14(1982,"Geotermia industrial",new[]{1981},new[]{Matrix,Gravity},new[]{100,150},new[]{9406},37,y-48,"Desbloquea la síntesis de magma. La extracción natural usa vetas minables por la máquina minera estándar.");
 ConfigureTech14(1983,"Optoelectrónica mercurial",new[]{1980,1977},new[]{Matrix,Gravity},new[]{150,100},new[]{9402,9405},41,y-54,"Mercurio recuperado o extraído, obleas de germanio y combinadores especializados.");
 ConfigureTech14(1984,"Computación neuromórfica",new[]{1983,1979,1303},new[]{Matrix,Gravity},new[]{250,150},new[]{9403,9409},45,y-54,"Controladores y procesadores posteriores al chip cuántico, con usos fuera de la ciencia.");
 ConfigureTech14(1985,"Ciencia cibernética",new[]{1984,1981},new[]{Matrix,Gravity},new[]{200,200},new[]{9408},49,y-54,"Desbloquea la matriz cibernética para nuevas industrias y convergencia estelar.");
 ConfigureTech14(1986,"Industria cibernética",new[]{1985,1943},new[]{CyberMatrix29B,Matrix},new[]{100,100},new int[0],53,y-54,"Rutas de mecánica, procesadores, silicio y cerámica con circuitería y materiales refractarios.");
 ConfigureTech14(1987,"Precisión termocibernética",new[]{1985,PrecisionTech},new[]{CyberMatrix29B,Matrix},new[]{100,100},new[]{9401,9407,9417},57,y-48,"Horno preciso alternativo, conservando el desbloqueo de precisión estelar.");
 // Distinct keeps 1981 from being listed twice if it is already there. Recipes 9401 and 9407 move
 // from their registration tech to 1987, matching its unlock list.
 var p=LDB.techs.Select(1995);p.PreTechs=p.PreTechs.Concat(new[]{1981}).Distinct().ToArray();RecipeOwners[9401]=RecipeOwners[9407]=1987;
 // The singularity cost becomes 100 points each of three matrices. The property arrays receive
 // clones, so later edits to Items or ItemPoints do not change them.
 var c=LDB.techs.Select(SingularityTech);c.PreTechs=c.PreTechs.Concat(new[]{1985}).Distinct().ToArray();c.Items=new[]{EclipsedPhoton25,OverchargedGravity25,CyberMatrix29B};c.ItemPoints=new[]{100,100,100};c.PropertyOverrideItems=(int[])c.Items.Clone();c.PropertyItemCounts=(int[])c.ItemPoints.Clone();ApplyScience29D();
 int[] zirconAlloyCandidates={71,72,82,83,111,112,117,120,122,419,522,775};
 // For each listed recipe that now takes ZirconAlloy29B, the first tech unlocking it gets 1981 as
 // an implicit prerequisite, so the alloy tech is researched first. Tech 1981 itself is skipped to
 // avoid a self-dependency, and a null implicit list is treated as empty.
 foreach(int id in zirconAlloyCandidates){RecipeProto r=LDB.recipes.Select(id);if(r==null||!r.Items.Contains(ZirconAlloy29B))continue;var t=LDB.techs.dataArray.FirstOrDefault(q=>q.UnlockRecipes.Contains(id));if(t!=null&&t.ID!=1981)t.PreTechsImplicit=(t.PreTechsImplicit??new int[0]).Concat(new[]{1981}).Distinct().ToArray();}
 }
 /// <summary>
 /// Places recipes 9400 to 9421 in the first free cell of a 9-row by 17-column grid, scanned row by
 /// row with index category*1000+row*100+col. With tab 5 the first candidates are 5101, 5102, and
 /// after 5117 comes 5201. Cells used by recipes outside the range are reserved up front. Each new
 /// placement is added to the set so two recipes never share a cell. First throws if all 153 cells
 /// are taken. Retired recipes get 0. Unless the recipe is Explicit, its first result item takes
 /// the same cell. The ores go to 817 minus their offset from GermaniumOre29B.
 /// </summary>
 void ArrangeIndustry29B(){int[] ids=Enumerable.Range(9400,22).ToArray();var used=new HashSet<int>(LDB.recipes.dataArray.Where(r=>!ids.Contains(r.ID)).Select(r=>r.GridIndex));foreach(int id in ids){var r=LDB.recipes.Select(id);if(r==null)continue;int idx;if(RetiredRecipes.Contains(id)){r.GridIndex=0;continue;}int category=id==9408?matrixTab:tab;r.GridIndex=idx=Enumerable.Range(1,9).SelectMany(row=>Enumerable.Range(1,17).Select(col=>category*1000+row*100+col)).First(g=>!used.Contains(g));used.Add(idx);if(!r.Explicit)LDB.items.Select(r.Results[0]).GridIndex=idx;}foreach(int id in new[]{GermaniumOre29B,ZirconOre29B})LDB.items.Select(id).GridIndex=tab*1000+817-(id-GermaniumOre29B);}
 /// <summary>
 /// Turns both wells into assemblers with mining disabled. Each gets recipe type 41 or 42, so it
 /// runs only the extraction recipe of that type. A failed tint only logs a warning and does not
 /// stop the setup.
 /// </summary>
 void ConfigureWells29B(){foreach(int id in new[]{8372,8373}){var d=LDB.items.Select(id).prefabDesc;d.minerType=EMinerType.None;d.isAssembler=true;d.assemblerRecipeType=(ERecipeType)(id==8372?41:42);d.assemblerSpeed=10000;d.workEnergyPerTick=50000;d.idleEnergyPerTick=1000;try{TintMachine(id,id==8372?new Color(1f,.28f,.12f):new Color(.7f,.85f,.95f));}catch(Exception e){Logger.LogWarning("Astral: aspecto del pozo "+e.Message);}}}
 /// <summary>
 /// Resolves to an "icons" folder next to the plugin's own assembly file.
 /// </summary>
 internal static string IconFolder{get{return Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),"icons");}}
 /// <summary>
 /// Localization is initialized first because Text, called below and during registration, registers
 /// strings with AstralLocalization.
 /// </summary>
 void Awake(){AstralLocalization.Initialize();Instance=this;
 // PluginInfos is a dictionary, so a missing GenesisBook entry throws here. Only version 3.2.3
 // checks for the bridge type and its static Active field, and loading aborts if either is absent
 // or false.
 var g=BepInEx.Bootstrap.Chainloader.PluginInfos["org.LoShin.GenesisBook"];if(g.Metadata.Version.ToString()=="3.2.3"){var bridge=AccessTools.TypeByName("Astral.GenesisBridge.BridgeBootstrap");if(bridge==null||!(bool)bridge.GetField("Active").GetValue(null)){throw new InvalidOperationException("Astral 36A: falta el puente de Astral. Instala el paquete completo, incluidos plugins y patchers, y reinicia el juego.");}}
 // tab must be assigned before Register runs, because AddItem derives every grid index from it as
 // tab*1000+slot. matrixTab is used by ArrangeIndustry29B for recipe 9408.
 harmony=new HarmonyLib.Harmony(Guid);MellatiaLocalization.L10n.InstallSpanish(harmony);Text("Astral");fuelTab=CommonAPI.Systems.TabSystem.RegisterTab(Guid+":fuel",new CommonAPI.Systems.TabData("Fuels","Icons/Tech/1401"));tab=CommonAPI.Systems.TabSystem.RegisterTab(Guid+":audit",new CommonAPI.Systems.TabData("Astral","Icons/Tech/1401"));RestoreDefenseTab13();matrixTab=CommonAPI.Systems.TabSystem.RegisterTab(Guid+":matrices",new CommonAPI.Systems.TabData("Matrices","Icons/ItemRecipe/u-matrix"));
 // The diagnostic setting is read once here and passed to LabBridge.Install, so changing it takes
 // effect only after a restart.
 TechEditor.Load();LayoutEditor.Initialize(Config);diagnosticLabCounters=Config.Bind("Diagnostico","ContadoresPorLaboratorio",false,"Enable per-lab production and research counters for diagnostics. Disabled by default to avoid extra work each tick. Requires a restart.").Value;LabBridge.Install(harmony,diagnosticLabCounters);harmony.PatchAll(typeof(ReplicatorProbe));harmony.PatchAll(typeof(RecipeBadges));harmony.PatchAll(typeof(TabIcons11c));harmony.PatchAll(typeof(TechIcons22));harmony.PatchAll(typeof(LayoutEditor));harmony.PatchAll(typeof(ReplicatorOrder29));harmony.PatchAll(typeof(FactorySpeedImport29));harmony.PatchAll(typeof(RecipeUses11e));harmony.PatchAll(typeof(StackSizes16));harmony.PatchAll(typeof(SailSpeed16));harmony.PatchAll(typeof(PowerBalance21));harmony.PatchAll(typeof(MegaFinish21));EightRows403.Install(harmony);WorldResources29B.Install(harmony);GSGeneration29E.Install(harmony);Difficulty29B.Install(harmony);FastStart29F.Install(harmony);TierAccess35B.Install(harmony);Belt15_35B.Install(harmony);VeinLabels385.Install(harmony);OrbitalUnlock35C.Install(harmony);Release37C.Install(harmony);WorldChecks37D.Install(harmony);PhysicalVeins29F.Install(harmony);TreeView32.Install(harmony);Comfort34C.Install(harmony);FluidDeposits29G.Install(harmony);Presentation30.Install(harmony);TechnologyTooltip37E.Install(harmony);IngredientMigration37G.Install(harmony);VersionLabel38.Install(harmony);TreeConnections38A.Install(harmony);StarSummary40.Install(harmony);StatisticsRelations40.Install(harmony);MachineNames40.Install(harmony);BuildMenu40.Install(harmony);MatrixMilestones410.Install(harmony);TechNodeCache401.Install(harmony);TechnologyLayout455.Install(harmony);Release42.Install(harmony);SafeStackLimits43.Install(harmony);GSCompatibility391.Install(harmony);ResourceBalance45.Install(harmony);PolicyHooks.Install(harmony);BeltAppearance.Install(harmony);
 // Register runs before LDBTool adds its queued data and Finish runs afterwards, so everything in
 // Register is queued before the tables are finalized.
 xiaoye97.LDBTool.PreAddDataAction+=Register;xiaoye97.LDBTool.PostAddDataAction+=Finish;Logger.LogInfo("ASTRAL 1.0.0 | patches installed; awaiting catalog finalization | tab="+tab+" | F8 kit / F7 investigar / F9 diagnostico");}
 /// <summary>
 /// Registers the string as its own text in all four slots and returns it unchanged, so names can
 /// be wrapped inline.
 /// </summary>
 static string Text(string s){AstralLocalization.Register(s,s,s,s);return s;}
 /// <summary>
 /// Any exception in registration goes to Fail tagged "PRE" instead of escaping into LDBTool.
 /// </summary>
 void Register(){try{
  // Checks the four base IDs plus the 16 consecutive IDs from Aurorite.
  foreach(int i in new[]{Mineral,Alloy,Matrix,Foundry}.Concat(Enumerable.Range(Aurorite,16)))if(LDB.items.Exist(i))throw new InvalidOperationException("Item ocupado: "+i);
  // Covers 9250 to 9255, FoundryRecipe and the 17 IDs from 9258 to 9274.
  foreach(int r in new[]{9250,9251,9252,9253,9254,9255,FoundryRecipe}.Concat(Enumerable.Range(9258,17)))if(LDB.recipes.Exist(r))throw new InvalidOperationException("Receta ocupada: "+r);
  if(LDB.techs.Exist(1992)||LDB.techs.Exist(1993))throw new InvalidOperationException("Tecnologias 1992/1993 ocupadas.");
  if(LDB.models.Exist(851))throw new InvalidOperationException("Modelo 851 ocupado.");
  if(LDB.techs.Exist(Research))throw new InvalidOperationException("Tecnologia ocupada: "+Research);
  AddItem(Mineral,"Nebulita","Mineral celeste natural para la industria nebulitica.","Icons/ItemRecipe/iron-ore",102,1,new Color(.2f,.8f,.7f));
  AddItem(Alloy,"Aleación auronebulítica","Aleación local de aluminio, aurorita y nebulita.","Icons/ItemRecipe/iron-plate",103,2,new Color(.7f,.3f,.9f));
  AddItem(Matrix,"Matriz multicolor JOSE","Sintesis de las matrices fotonica y gravitonica. Conserva el ID de la antigua matriz JOSE.","Icons/ItemRecipe/t-matrix",105,11,new Color(1f,.3f,.65f));
  AddRecipe(9253,"JOSE - Hierro de prueba",101,1,true,new[]{1001},new[]{2},1101,1,120);
  AddRecipe(9250,"Nebulita",102,1,true,new[]{1005},new[]{2},Mineral,1,60);
  AddRecipe(9251,"Aleación auronebulítica",103,1,true,new[]{6203,8256,Mineral},new[]{2,1,1},Alloy,1,120);
  AddRecipe(9252,"Acero experimental JOSE",104,1,true,new[]{Alloy},new[]{1},1103,2,120);
  AddRecipe(9254,"Matriz multicolor JOSE",105,15,false,new[]{Photon,Gravity,Alloy},new[]{1,1,1},Matrix,1,240);
  AddRecipe(9255,"JOSE - Hierro avanzado",106,1,true,new[]{1001},new[]{1},1101,2,120);
  // The test tech needs 600 hash and costs Matrix at 60 points, with an override of 10 of item
  // 6001. All its unlock lists are empty, and InitialTech is its only prerequisite.
  technology=new TechProto{ID=Research,Name=Text("Ensayo cientifico JOSE"),Desc=Text("Consume 10 matrices JOSE en un laboratorio. Habilita la maquinaria nebulitica."),Conclusion=Text("Prueba completada: matriz nueva consumida para investigar."),IconPath="Icons/Tech/1401",IconTag="jose-research",Published=true,IsLabTech=true,PreTechs=new[]{InitialTech},PreTechsImplicit=new int[0],PreItem=new int[0],Items=new[]{Matrix},ItemPoints=new[]{60},HashNeeded=600,UnlockRecipes=new int[0],UnlockFunctions=new int[0],UnlockValues=new double[0],AddItems=new int[0],AddItemCounts=new int[0],PropertyOverrideItems=new[]{6001},PropertyItemCounts=new[]{10},PropertyOverrideItemArray=new IDCNT[0],Position=new Vector2(13f,64f)};
  xiaoye97.LDBTool.PreAddProto(technology);
  // PreAddProto may assign a different ID; continuing would break every later reference to
  // Research.
  if(technology.ID!=Research)throw new InvalidOperationException("LDBTool remapeo tecnologia1991.");
  // Order matters. Retirements are added after RegisterRelease45 and include IDs
  // RegisterIndustry29B created, and the later Register* calls see those sets.
  RegisterFoundry();RegisterExpansion();RegisterIndustry();RegisterProgression09();RegisterSession10();RegisterAstral25();RegisterJoseRoot13();RegisterTierResearch15();RegisterAstralScience26();RegisterIndustry29();RegisterActinides29A();RegisterIndustry29B();RegisterIndustry29D();RegisterChemistry31();RegisterPolish34();RegisterRelease45();RetiredRecipes.UnionWith(new[]{9364,9365,9380,9382,9384,9410,9411,9416,9430,9431});RetiredItems.UnionWith(new[]{HorizonMetal29,NeutronMetal29});RegisterRelease40();RegisterDriveUpgrades20();RegisterMega21();RegisterEarlySails21a();RegisterReplicator42();
  // Runs after every prototype is queued.
  TechEditor.RegisterNew();
  Logger.LogInfo("JOSE LAB PRE | items=8250,8251,8252 | recetas=9250..9255 | tech=1991");}catch(Exception e){Fail("PRE",e);}}
 void RegisterFoundry(){
  // Furnace 2302 serves as the template for the item's icon, HP, description fields and model
  // prefab.
  var baseItem=LDB.items.Select(2302);var baseModel=LDB.models.Select(baseItem.ModelIndex);
  // Unlike the item and recipe checks in Register, a taken model only skips the foundry with a
  // warning.
  if(LDB.models.Exist(FoundryModel))Logger.LogWarning("JOSE FUNDICION OMITIDA | modelo ocupado: "+FoundryModel);
  else{AddItem(Foundry,"Fundicion experimental JOSE","Fundicion de prueba basada en el horno normal.",
    baseItem.IconPath,107,6,new Color(.5f,.8f,.45f));var item=items[items.Count-1];
    // AddItem sets HpMax to 1, so the furnace value is copied over it.
    item.HpMax=baseItem.HpMax;var model=CommonAPI.Systems.ProtoRegistry.RegisterModel(
    FoundryModel,item,baseModel.PrefabPath,null,baseItem.DescFields,0,0,
    new int[0],baseModel.RendererType);if(model.ID!=FoundryModel)throw new InvalidOperationException(
    "LDBTool remapeo el modelo JOSE.");
    // The foundry is crafted from one furnace 2302 and one Alloy.
    AddRecipe(FoundryRecipe,"Fundicion experimental JOSE",107,4,true,new[]{2302,Alloy},new[]{1,1},
    Foundry,1,120);}}
 /// <summary>
 /// Builds a tinted icon, registers the item in the Astral tab at slot tab*1000+slot with stack
 /// size 200, and clears its upgrades and source texts. It then throws if the ID or grid index was
 /// remapped. Appending to items last is what lets callers read items[items.Count-1] or
 /// items.Last() as the new item.
 /// </summary>
 void AddItem(int id,string name,string description,string icon,int slot,int type,Color color){var d=CommonAPI.Systems.ProtoRegistry.GetDefaultIconDesc(color,color*.65f);MatrixVisuals42.Descriptor(id,d);var item=CommonAPI.Systems.ProtoRegistry.RegisterItem(id,Text(name),Text(description),icon,tab*1000+slot,200,(EItemType)type,d);item.IconTag="jose-item-"+id;item.Upgrades=new int[0];item.MiningFrom="";item.ProduceFrom="";item.HpMax=1;item.PreTechOverride=InitialTech;if(item.ID!=id||item.GridIndex!=tab*1000+slot)throw new InvalidOperationException("LDBTool remapeo item/grid "+id);items.Add(item);}
}
}
