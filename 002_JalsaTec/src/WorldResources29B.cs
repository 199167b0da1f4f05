/*
 * Adds four vein types with IDs 25 to 28 to the vein catalog, picks the planets that should carry
 * them, and converts existing solid veins into them once vein generation finishes. RegisterVeins
 * must run before Finish, which copies models and icons from the donor veins and then grows the
 * PlanetModelingManager lookup arrays; RefreshModelCaches runs again after each PrepareWorks.
 * Install hooks every PlanetAlgorithm.GenerateVeins so that Convert rewrites the raw vein pool,
 * and Separate then moves the new veins away from veins of other types. Further patches raise a
 * constant in the detail panels, supply vein colors and add a caption naming the new veins.
 */
namespace JalsaTec;
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Reflection.Emit; using BepInEx.Configuration; using HarmonyLib; using MellatiaLocalization; using UnityEngine; using UnityEngine.UI;

internal static class WorldResources29B
{
 /// <summary>
 /// Lists the other non-gas planets of the birth star, sorted by id. It returns an empty array when
 /// the galaxy, birth planet, star or planet list is missing.
 /// </summary>
 internal static PlanetData[] Secondary(PlanetData p)
 {
  PlanetData birth = p?.galaxy?.PlanetById(p.galaxy.birthPlanetId);
  return birth?.star?.planets?.Where(x => x!=null && x.id!=birth.id && x.type!=EPlanetType.Gas).OrderBy(x=>x.id).ToArray() ?? new PlanetData[0];
 }
 /// <summary>
 /// Returns the planet id that should host the given vein type, or 0. For 25 the choice is
 /// delegated to Germanium403. For 26 a forced planet names itself, a planet in the birth system
 /// gets 0, and any other planet defers to Zirconite441. Every other type gets 0.
 /// </summary>
 internal static int OrePlanet(PlanetData p, int vein)
 {
  if (p?.galaxy == null) return 0;
  PlanetData birth=p.galaxy.PlanetById(p.galaxy.birthPlanetId); if(birth?.star==null)return 0;
  if(vein==25)return Germanium403.StartingPlanet(birth);
  if(vein!=26 || p.star==null)return 0; if(ResourceBalance45.ForcedFor(p))return p.id; if(p.star==birth.star)return 0;
  return Zirconite441.Planet(p);
 }
 /// <summary>
 /// Picks one candidate from Secondary using the galaxy seed. For example, with 3 candidates and a
 /// masked seed of 10, 10 % 3 = 1, so the second candidate is chosen. The mask keeps the index
 /// non-negative.
 /// </summary>
 private static int LegacyGermaniumPlanet(PlanetData p) { PlanetData[] candidates=Secondary(p); return candidates.Length==0?0:candidates[(p.galaxy.seed & 0x7fffffff)%candidates.Length].id; }
 internal static bool Magma(PlanetData p)
 {
  // True for any non-birth, non-gas planet with a star that is either volcanic or the legacy pick.
  return p?.galaxy!=null && p.star!=null && p.id!=p.galaxy.birthPlanetId && p.type!=EPlanetType.Gas && (p.type==EPlanetType.Vocano || p.id==LegacyGermaniumPlanet(p));
 }
 internal static bool Mercury(PlanetData p)
 {
  // Desert and volcanic planets qualify when the seed, XORed with a fixed constant, is divisible
  // by 5. The legacy pick always qualifies.
  return p?.galaxy!=null && p.id!=p.galaxy.birthPlanetId && p.type!=EPlanetType.Gas && (p.id==LegacyGermaniumPlanet(p) || ((p.type==EPlanetType.Desert || p.type==EPlanetType.Vocano)&&unchecked((uint)(p.seed^0x6d657263)%5)==0));
 }

 internal static void RegisterVeins()
 {
  // Fails fast if any of IDs 25 to 28 is already taken, so a clash with another catalog never
  // silently overwrites it.
  VeinProtoSet vs=LDB.veins; if(vs.Exist(25)||vs.Exist(26)||vs.Exist(27)||vs.Exist(28))throw new InvalidOperationException("Astral29C: tipos de veta 25-28 ocupados");
  List<VeinProto> added=new List<VeinProto>(); foreach(int id in new[]{25,26,27,28}){
   // Copies every writable instance field from a donor vein: 21 for types 25 and 26, 7 for types
   // 27 and 28. Identity, name, mined item and icon tag are then overwritten.
   VeinProto p=new VeinProto(); VeinProto donor=vs.Select(id>=27?7:21); foreach(FieldInfo f in typeof(VeinProto).GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)) if(!f.IsInitOnly)f.SetValue(p,f.GetValue(donor)); p.ID=id; p.Name=id==25?"Germanita":id==26?"Circonita":id==27?"Magma":"Mercurio"; p.Description=p.Name; p.MiningItem=id==25?Plugin.GermaniumOre29B:id==26?Plugin.ZirconOre29B:id==27?Plugin.Magma29B:Plugin.Mercury29B; p.IconTag="astral-vein-"+id;
   AstralLocalization.Register(p.Name,p.Name,p.Name,p.Name); added.Add(p);
  }
  // OnAfterDeserialize rebuilds the set's lookup so that Select can find the appended IDs. Vein 22
  // is renamed only if it exists, and vein 18 borrows vein 5's model.
  vs.dataArray=vs.dataArray.Concat(added).ToArray(); vs.OnAfterDeserialize(); VeinProto gold=vs.Select(22); if(gold!=null){gold.Name="Aurita"; gold.Description="Veta de aurita";AstralLocalization.Register("Aurita","Aurita","Aurita","Aurita");} VeinProto nitrogen=vs.Select(18); nitrogen.ModelIndex=vs.Select(5).ModelIndex; nitrogen.ModelCount=vs.Select(5).ModelCount;
 }
 internal static void Finish()
 {
  // Run after RegisterVeins and after items load, because it selects veins 25 to 28 and their
  // mining items. The same item sprite fills both private icon fields.
  foreach(int id in new[]{25,26,27,28}){ VeinProto v=LDB.veins.Select(id), d=LDB.veins.Select(id>=27?7:21); v.ModelIndex=d.ModelIndex; v.ModelCount=d.ModelCount; v.prefabDesc=d.prefabDesc; Sprite s=LDB.items.Select(v.MiningItem).iconSprite; AccessTools.Field(typeof(VeinProto),"_iconSprite").SetValue(v,s); AccessTools.Field(typeof(VeinProto),"_iconSprite80px").SetValue(v,s);} RefreshModelCaches();
 }
 internal static void RefreshModelCaches()
 {
  // Size covers the largest vein ID plus one and is never below 29, so IDs 0 to 28 fit. For
  // example, a highest ID of 28 gives Max(29, 29) = 29.
  VeinProto[] veins=LDB.veins?.dataArray; if(veins==null||veins.Length==0)return; int required=Math.Max(29,(veins.Where(v=>v!=null).Select(v=>v.ID+1).DefaultIfEmpty(0)).Max());
  // Arrays only ever grow. A longer existing array keeps its length and its entries beyond the
  // catalog.
  Array.Resize(ref PlanetModelingManager.veinProducts,Math.Max(required,PlanetModelingManager.veinProducts?.Length??0));
  Array.Resize(ref PlanetModelingManager.veinModelIndexs,Math.Max(required,PlanetModelingManager.veinModelIndexs?.Length??0));
  Array.Resize(ref PlanetModelingManager.veinModelCounts,Math.Max(required,PlanetModelingManager.veinModelCounts?.Length??0));
  Array.Resize(ref PlanetModelingManager.veinProtos,Math.Max(required,PlanetModelingManager.veinProtos?.Length??0));
  // Each slot is indexed by the vein ID itself, so negative IDs are skipped.
  foreach(VeinProto v in veins){if(v==null||v.ID<0)continue; int i=v.ID; PlanetModelingManager.veinProducts[i]=v.MiningItem; PlanetModelingManager.veinModelIndexs[i]=v.ModelIndex; PlanetModelingManager.veinModelCounts[i]=v.ModelCount; PlanetModelingManager.veinProtos[i]=v;}
 }
 /// <summary>
 /// Harmony postfix on PrepareWorks. It refills the caches only once Plugin.Ready is set.
 /// </summary>
 private static void AfterPrepareWorks(){if(Plugin.Ready)RefreshModelCaches();}
 internal static void Convert(PlanetData p)
 {
  // Works only on raw generated data. A planet that already has a factory is left alone, and so is
  // one with no vein pool or galaxy.
  if(!Plugin.Ready || p?.data?.veinPool==null || p.galaxy==null || p.factory!=null)return; PlanetRawData raw=p.data;
  ResourceBalance45.EnsureForcedRaw(p); Zirconite441.EnsureRaw(p);
  foreach(int id in new[]{25,27,28})
  {
   // For each type, decides whether this planet should have it.
   bool want=id==25?Germanium403.FromNodes(p):id==26?p.id==OrePlanet(p,id):id==27?Magma(p):Mercury(p);
   // A type already present is not converted a second time.
   if(!want || Active(raw.veinPool,raw.veinCursor).Any(v=>(int)v.type==id))continue;
   // Only groups of at least two iron, copper, stone or coal veins qualify.
   IGrouping<short,VeinData>[] groups=Active(raw.veinPool,raw.veinCursor).Where(v=>v.type==EVeinType.Iron || v.type==EVeinType.Copper || v.type==EVeinType.Stone || v.type==EVeinType.Coal).GroupBy(v=>v.groupIndex).Where(g=>g.Count()>=2).OrderBy(g=>g.Key).ToArray();
   // When no group qualifies, the error is logged and this type is skipped, while the others still
   // run.
   if(groups.Length==0){Debug.LogError("Astral29B: sin grupo sólido convertible en "+p.id); continue;}
   // Largest groups come first, with ties going to the lowest group index. Type 25 takes up to
   // three groups and the others take one.
   IGrouping<short,VeinData>[] chosen=groups.OrderByDescending(g=>g.Count()).ThenBy(g=>g.Key).Take(id==25?3:1).ToArray();
   // Types 27 and 28 take one vein per group. The others take half of each group, rounded down but
   // at least one. For example, a group of 5 gives 2 veins.
   VeinData[] selected=chosen.SelectMany(group=>group.Take(id>=27?1:Math.Max(1,group.Count()/2))).ToArray();
   // Recomputed for each type, because an earlier conversion raises the maximum, so each
   // new type gets its own group.
   // Each chosen group gets a fresh index above the current maximum, so converted veins never
   // share a group with the veins left behind.
   short groupIndex=(short)(Active(raw.veinPool,raw.veinCursor).Max(v=>v.groupIndex)+1); Dictionary<short,short> mapping=chosen.Select((group,index)=>new{Key=group.Key,Index=(short)(groupIndex+index)}).ToDictionary(g=>g.Key,g=>g.Index);
   // Spreads models across the template range, e.g. ModelIndex 40, ModelCount 3, vein 10
   // → 41.
   // Max(1,…) avoids a zero divisor when ModelCount is 0.
   VeinProto vp=LDB.veins.Select(id); if(vp==null)throw new InvalidOperationException("Astral: vein definition "+id+" is missing after catalog initialization; planet="+p.id+". Check the startup log for catalog errors."); foreach(VeinData source in selected){int t=source.id;raw.veinPool[t].groupIndex=mapping[source.groupIndex];raw.veinPool[t].type=(EVeinType)(byte)id;raw.veinPool[t].productId=vp.MiningItem;if(id>=27)raw.veinPool[t].amount=WorldChecks37D.FluidAmount(p.seed,id,t);raw.veinPool[t].modelIndex=(short)(vp.ModelIndex+source.id%Math.Max(1,vp.ModelCount));}
  }
  // Separation and SummarizeVeinGroups run after every conversion, so the group summaries see the
  // final types and positions.
  Separate(p); p.SummarizeVeinGroups();
 }
 internal static IEnumerable<VeinData> Loaded(PlanetData p)
 {
  // Prefers the factory's pool on loaded planets and falls back to the raw data pool.
  return Active(p?.factory?.veinPool?? p?.data?.veinPool,p?.factory?.veinCursor??p?.data?.veinCursor??0);
 }
 internal static IEnumerable<VeinData> Active(VeinData[] pool,int cursor)
 { if(pool==null)yield break; for(int i=1;i<Math.Min(cursor,pool.Length);i++)if(pool[i].id==i&&pool[i].amount>0)yield return pool[i]; }
 /// <summary>
 /// Buckets a position into a 2-unit grid cell and packs the three offset cell indices into 12-bit
 /// fields. For example, (3, -1, 0.5) gives the cells (1, -1, 0).
 /// </summary>
 private static long Cell(Vector3 p){long x=(int)Math.Floor(p.x/2f),y=(int)Math.Floor(p.y/2f),z=(int)Math.Floor(p.z/2f);return ((x+2048)<<24)^((y+2048)<<12)^(z+2048);}
 private static void Separate(PlanetData p)
 {
  // Builds a grid index of every live vein by cell.
  VeinData[] pool=p.data.veinPool; Dictionary<long,List<int>> grid=new Dictionary<long,List<int>>(); for(int i=1;i<p.data.veinCursor;i++) if(pool[i].id==i){long c=Cell(pool[i].pos); if(!grid.TryGetValue(c,out var b))grid[c]=b=new List<int>(); b.Add(i);}
  for(int i=1;i<p.data.veinCursor;i++)
  {
   // Only veins of type 21 or above are moved. The tangent falls back to the right axis when the
   // surface normal is nearly parallel to up.
   if(pool[i].id!=i || (int)pool[i].type<21)continue; Vector3 start=pool[i].pos; Vector3 n=start.normalized; Vector3 tangent=Vector3.Cross(n,Vector3.up).normalized; if(tangent.sqrMagnitude<.1f)tangent=Vector3.Cross(n,Vector3.right).normalized;
   for(int k=0;k<8;k++)
   {
    // Step 0 tests the current spot. Later steps move 2.5 units per step along the tangent and
    // reproject onto the terrain height.
    Vector3 unscaled=k==0?start:(start+tangent*(k*2.5f)).normalized; Vector3 q=k==0?unscaled:unscaled*p.data.QueryHeight(unscaled); bool ok=true;
    // Searches the 27 surrounding cells for a vein of a different type within 2 units of the
    // candidate spot.
    for(int x=-1;x<=1&&ok;x++)for(int y=-1;y<=1&&ok;y++)for(int z=-1;z<=1&&ok;z++) if(grid.TryGetValue(Cell(q+new Vector3(x*2,y*2,z*2)),out var bucket))foreach(int j in bucket) if(j!=i&&pool[j].type!=pool[i].type&&(pool[j].pos-q).sqrMagnitude<4f){ok=false;break;}
    // A vein moves only to a free spot at or above the radius; a free spot below it is skipped. The
    // grid is updated so later veins test against its new place. If no spot fits, it stays put.
    if(ok&&(k==0||q.magnitude>=p.radius)){if(k>0){grid[Cell(start)].Remove(i);pool[i].pos=q;if(!grid.TryGetValue(Cell(q),out var b))grid[Cell(q)]=b=new List<int>(); b.Add(i);}break;}
   }
  }
 }
 internal static void Install(Harmony h)
 {
  // Runs last among postfixes, so the caches see the final PrepareWorks state.
  h.Patch(AccessTools.Method(typeof(PlanetModelingManager),"PrepareWorks"),postfix:new HarmonyMethod(typeof(WorldResources29B),"AfterPrepareWorks"){priority=Priority.Last});
  // When GalacticScale is present, registers both a name-to-type and a type-to-name mapping for
  // each named vein.
  Type gs=AccessTools.TypeByName("GalacticScale.GSVeinType"); if(gs!=null){var sane=AccessTools.Field(gs,"saneVeinTypes")?.GetValue(null) as IDictionary;var insane=AccessTools.Field(gs,"insaneVeinTypes")?.GetValue(null) as IDictionary;foreach(var v in new[]{new KeyValuePair<int,string>(21,"Nebulita"),new KeyValuePair<int,string>(23,"Horizontita"),new KeyValuePair<int,string>(24,"Neutronita"),new KeyValuePair<int,string>(22,"Aurita"),new KeyValuePair<int,string>(25,"Germanita"),new KeyValuePair<int,string>(26,"Circonita"),new KeyValuePair<int,string>(27,"Magma"),new KeyValuePair<int,string>(28,"Mercurio")}){if(sane!=null)sane[v.Value]=(EVeinType)(byte)v.Key;if(insane!=null)insane[(EVeinType)(byte)v.Key]=v.Value;}}
  // Patches every PlanetAlgorithm subclass that declares its own GenerateVeins.
  foreach(Type algorithm in typeof(PlanetAlgorithm).Assembly.GetTypes().Where(t=>typeof(PlanetAlgorithm).IsAssignableFrom(t)))
  {
   MethodInfo generate=algorithm.GetMethod("GenerateVeins",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
   if(generate!=null)h.Patch(generate,postfix:new HarmonyMethod(typeof(WorldResources29B),"Generated"){priority=Priority.Last});
  }
  foreach(MethodInfo m in new[]{AccessTools.Method(typeof(UIPlanetDetail),"OnPlanetDataSet"),AccessTools.Method(typeof(UIStarDetail),"OnStarDataSet")})h.Patch(m,transpiler:new HarmonyMethod(typeof(WorldResources29B),"Bounds"){priority=Priority.Last});
  // GalacticScale versions of the panel methods get the same transpiler when they can be found.
  foreach(string spec in new[]{"GalacticScale.PatchOnUIPlanetDetail:OnPlanetDataSet7Prefix","GalacticScale.PatchOnUIStarDetail:OnStarDataSet2"}){string[] parts=spec.Split(':');Type t=AccessTools.TypeByName(parts[0]);MethodInfo m=t==null?null:AccessTools.Method(t,parts[1]);if(m!=null)h.Patch(m,transpiler:new HarmonyMethod(typeof(WorldResources29B),"Bounds"){priority=Priority.Last});}
  // The BridgeBootstrap.Active static field decides which AddVeinPatches type receives the color
  // prefixes.
  Type bootstrap=AccessTools.TypeByName("Astral.GenesisBridge.BridgeBootstrap");Type add=bootstrap!=null&&(bool)bootstrap.GetField("Active").GetValue(null)?AccessTools.TypeByName("Astral.GenesisBridge.AddVeinPatches"):AccessTools.TypeByName("ProjectGenesis.Patches.AddVeinPatches"); h.Patch(AccessTools.Method(add,"RefVeinDataToAnimDataState"),prefix:new HarmonyMethod(typeof(WorldResources29B),"ColorRef"));h.Patch(AccessTools.Method(add,"VeinDataToAnimDataState"),prefix:new HarmonyMethod(typeof(WorldResources29B),"ColorValue"));
  h.Patch(AccessTools.Method(typeof(UIPlanetDetail),"OnPlanetDataSet"),postfix:new HarmonyMethod(typeof(WorldResources29B),"PlanetCaption"));
 }
 private static readonly FieldInfo AlgorithmPlanet=AccessTools.Field(typeof(PlanetAlgorithm),"planet");
 private static readonly FieldInfo SelectedPlanet=AccessTools.Field(typeof(UIPlanetDetail),"_planet");
 /// <summary>
 /// Reads the algorithm's private planet field and converts that planet.
 /// </summary>
 private static void Generated(PlanetAlgorithm __instance){Convert(__instance==null?null:(PlanetData)AlgorithmPlanet.GetValue(__instance));}
 /// <summary>
 /// Each instruction that loads the constant 25 in the patched methods is changed to load 29, one
 /// past the highest added ID.
 /// </summary>
 private static IEnumerable<CodeInstruction> Bounds(IEnumerable<CodeInstruction> code){foreach(CodeInstruction i in code){if(i.LoadsConstant(25L)){i.opcode=OpCodes.Ldc_I4;i.operand=29;}yield return i;}}
 /// <summary>
 /// Packs the color as bytes A, B, G, R from high to low, so red sits in the low byte. Vein 18 and
 /// any other ID get the yellow default.
 /// </summary>
 private static uint Packed(int id) {Color32 c=id==25?new Color(.94f,.34f,.68f):id==26?new Color(.04f,.48f,.43f):id==27?new Color(.95f,.22f,.08f):id==28?new Color(.66f,.82f,.92f):new Color(1f,.85f,.12f);return (uint)c.a<<24|(uint)c.b<<16|(uint)c.g<<8|c.r;}
 /// <summary>
 /// Returning false skips the original method for veins 18 and 25 to 28. Types 27 and 28 get the
 /// value 7 rather than a packed color.
 /// </summary>
 private static bool ColorRef(ref VeinData __0, ref uint __result){int id=(int)__0.type;if(id==18||(id>=25&&id<=28)){__result=id>=27?7:Packed(id);return false;}return true;}
 /// <summary>
 /// Passes a copy to ColorRef, so the caller's vein data is not changed.
 /// </summary>
 private static bool ColorValue(VeinData __0, ref uint __result){return ColorRef(ref __0,ref __result);}
 /// <summary>
 /// Creates the "astral-geology" label once and reuses it on later calls. It lists the new vein
 /// types present in the loaded pool. For example, types 25 and 28 give "Germanite · Mercury", and
 /// a null planet gives empty text.
 /// </summary>
 private static void PlanetCaption(UIPlanetDetail __instance){PlanetData p=(PlanetData)SelectedPlanet.GetValue(__instance);Transform t=__instance.transform.Find("astral-geology");Text label;if(t==null){GameObject o=new GameObject("astral-geology",typeof(RectTransform),typeof(Text));o.transform.SetParent(__instance.transform,false);Text txt=o.GetComponent<Text>();txt.font=__instance.typeText.font;txt.fontSize=14;txt.color=new Color(.55f,.9f,1f);txt.raycastTarget=false;RectTransform r=txt.rectTransform;r.anchorMin=r.anchorMax=new Vector2(0,0);r.pivot=new Vector2(0,0);r.anchoredPosition=new Vector2(20,12);r.sizeDelta=new Vector2(450,40);label=txt;}else label=t.GetComponent<Text>();label.text=L10n.Text(p==null?"":string.Join(" · ",new[]{"Germanite","Zirconite","Magma","Mercury"}.Where((name,i)=>Loaded(p).Any(v=>(int)v.type==25+i))));}
}
