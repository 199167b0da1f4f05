using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using CommonAPI.Systems.ModLocalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace JalsaTec;
internal static class WorldResources29B
{
    private static readonly FieldInfo AlgorithmPlanet = AccessTools.Field(typeof(PlanetAlgorithm), "planet");
    private static readonly FieldInfo SelectedPlanet = AccessTools.Field(typeof(UIPlanetDetail), "_planet");
    /// <summary>
    /// Ordering by id keeps the seeded choice stable whatever order the star lists its planets.
    /// </summary>
    internal static PlanetData[] Secondary(PlanetData p)=>p?.galaxy?.PlanetById(p.galaxy.birthPlanetId)?.star?.planets?.Where(x=>x!=null && x.id!=p.galaxy.birthPlanetId && x.type!=EPlanetType.Gas).OrderBy(x=>x.id).ToArray()??new PlanetData[0];
    /// <summary>
    /// Type 25 goes to one non-gas planet of the birth star, picked by seed modulo count. Type 26
    /// goes only to stars other than the birth star whose hash is divisible by 5. Hash / 5 then
    /// picks that star's planet, e.g. hash 37 with 3 planets picks index 7 % 3 = 1. Other types, or
    /// no candidate, give 0.
    /// </summary>
    internal static int OrePlanet(PlanetData p,int vein)=>p?.galaxy is null ? 0:p.galaxy.PlanetById(p.galaxy.birthPlanetId) is {star:{}} bp ? (vein==25 ? Secondary(bp) is {Length:>0} s ? s[(p.galaxy.seed&int.MaxValue)%s.Length].id:0
        : vein==26 && p.star is not null && p.star!=bp.star && unchecked((uint)(p.galaxy.seed*397 ^ p.star.id*-1640531535))%5u==0u && p.star.planets?.Where(x=>x!=null && x.type!=EPlanetType.Gas).OrderBy(x=>x.id).ToArray() is {Length:>0} c ? c[unchecked((uint)(p.galaxy.seed*397 ^ p.star.id*-1640531535))/5u%(uint)c.Length].id:0):0;
    internal static bool Magma(PlanetData p)=>p?.galaxy is not null && p.star is not null && p.id!=p.galaxy.birthPlanetId && p.type!=EPlanetType.Gas && (p.type==EPlanetType.Vocano || p.id==OrePlanet(p,25));
    internal static bool Mercury(PlanetData p)=>p?.galaxy is not null && p.id!=p.galaxy.birthPlanetId && p.type!=EPlanetType.Gas && (p.id==OrePlanet(p,25) || ((p.type==EPlanetType.Desert || p.type==EPlanetType.Vocano) && unchecked((uint)(p.seed^0x6d657263))%5u==0u));
    internal static void RegisterVeins()
    {
        var set=LDB.veins;
        // Refuses to overwrite vein types another mod already registered.
        if(set.Exist(25)||set.Exist(26)||set.Exist(27)||set.Exist(28))throw new InvalidOperationException("Astral29C: tipos de veta 25-28 ocupados");
        var added=new List<VeinProto>();
        foreach(var id in new[]{25,26,27,28})
        {
            var v=new VeinProto();
            // Ores copy every writable field from type 21, and fluids from type 7.
            var s=set.Select(id>=27?7:21); foreach(var f in typeof(VeinProto).GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)) if(!f.IsInitOnly)f.SetValue(v,f.GetValue(s));
            v.ID=id; v.Name=id==25?"Germanita":id==26?"Circonita":id==27?"Magma":"Mercurio"; v.Description=v.Name; v.MiningItem=id==25?8360:id==26?8361:id==27?8368:8367; v.IconTag="astral-vein-"+id;
            LocalizationModule.RegisterTranslation(v.Name,v.Name,v.Name,v.Name); added.Add(v);
        }
        // Rebuilds the lookup so Select finds the appended ids.
        set.dataArray=set.dataArray.Concat(added).ToArray(); set.OnAfterDeserialize();
        if(set.Select(22) is{} aurita){aurita.Name="Aurita"; aurita.Description="Veta de aurita"; LocalizationModule.RegisterTranslation("Aurita","Aurita","Aurita","Aurita");}
        var frozen=set.Select(18); frozen.ModelIndex=set.Select(5).ModelIndex; frozen.ModelCount=set.Select(5).ModelCount;
    }
    internal static void Finish()
    {
        foreach(var id in new[]{25,26,27,28}){var v=LDB.veins.Select(id); var s=LDB.veins.Select(id>=27?7:21); v.ModelIndex=s.ModelIndex; v.ModelCount=s.ModelCount; v.prefabDesc=s.prefabDesc;
            var icon=LDB.items.Select(v.MiningItem).iconSprite; AccessTools.Field(typeof(VeinProto),"_iconSprite").SetValue(v,icon); AccessTools.Field(typeof(VeinProto),"_iconSprite80px").SetValue(v,icon);}
        foreach(var n in new[]{"veinProducts","veinModelIndexs","veinModelCounts","veinProtos"})
        {
            var f=AccessTools.Field(typeof(PlanetModelingManager),n);
            if(f.GetValue(null) is not Array old)continue;
            // The arrays are indexed by vein type, so they must hold index 28. Length is at least
            // 29, never shrunk, and existing entries are kept.
            var grown=Array.CreateInstance(old.GetType().GetElementType(),Math.Max(29,old.Length)); Array.Copy(old,grown,old.Length);
            foreach(var id in new[]{18,25,26,27,28}){var v=LDB.veins.Select(id); grown.SetValue(n=="veinProducts"?v.MiningItem:n=="veinModelIndexs"?v.ModelIndex:n=="veinModelCounts"?v.ModelCount:(object)v,id);}
            f.SetValue(null,grown);
        }
    }
    internal static void Convert(PlanetData p)
    {
        if(!Plugin.Ready || p?.data?.veinPool is null || p.galaxy is null)return;
        ref var raw=ref p.data; for(int i=0;i<4;i++){int id=new[]{25,26,27,28}[i];
            // Skips planets not chosen for this type and planets that already hold it, so repeated
            // calls convert nothing more.
            if((id==25||id==26?p.id!=OrePlanet(p,id):id==27?!Magma(p):!Mercury(p))||Active(raw.veinPool,raw.veinCursor).Any(v=>(int)v.type==id))continue;
            // Only groups of at least two iron, copper, stone or coal veins qualify. The largest
            // wins, and ties go to the lowest group index.
            var groups=Active(raw.veinPool,raw.veinCursor).Where(v=>v.type==EVeinType.Iron||v.type==EVeinType.Copper||v.type==EVeinType.Stone||v.type==EVeinType.Coal).GroupBy(v=>v.groupIndex).Where(g=>g.Count()>=2).OrderBy(g=>g.Key).ToArray();
            if(groups.Length==0){Debug.LogError("Astral29B: sin grupo sólido convertible en "+p.id);continue;}
            var group=groups.OrderByDescending(g=>g.Count()).ThenBy(g=>g.Key).First();
            // Ores take half the group, at least one (7 veins → 3). Fluids take a single vein.
            var resources=group.Take(id>=27?1:Math.Max(1,group.Count()/2)).ToArray();
            // Recomputed for each type, because an earlier conversion raises the maximum, so each
            // new type gets its own group.
            short newGroup=(short)(Active(raw.veinPool,raw.veinCursor).Max(v=>(int)v.groupIndex)+1);
            var vein=LDB.veins.Select(id) ?? throw new InvalidOperationException("Astral: vein definition "+id+" is missing after catalog initialization; planet="+p.id+". Check the startup log for catalog errors.");
            // Spreads models across the template range, e.g. ModelIndex 40, ModelCount 3, vein 10
            // → 41.
            foreach(var r in resources){int vi=r.id; raw.veinPool[vi].groupIndex=newGroup; raw.veinPool[vi].type=(EVeinType)(byte)id; raw.veinPool[vi].productId=vein.MiningItem; if(id>=27)raw.veinPool[vi].amount=WorldChecks37D.FluidAmount(p.seed,id,vi); raw.veinPool[vi].modelIndex=(short)(vein.ModelIndex+r.id%Math.Max(1,vein.ModelCount));}
        }
        // Separate runs first so the group summary uses the moved positions.
        Separate(p); p.SummarizeVeinGroups();
    }
    internal static System.Collections.Generic.IEnumerable<VeinData> Loaded(PlanetData p) { var pool = p?.factory?.veinPool ?? p?.data?.veinPool; return Active(pool, p?.factory?.veinCursor ?? p?.data?.veinCursor ?? 0); }
    /// <summary>
    /// Slot 0, freed slots (id differs from index) and exhausted veins are skipped.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<VeinData> Active(VeinData[] pool,int cursor){if(pool==null)yield break;for(int i=1;i<Math.Min(cursor,pool.Length);i++)if(pool[i].id==i&&pool[i].amount>0)yield return pool[i];}
    /// <summary>
    /// Positions fall into 2-unit cubes, so any vein closer than 2 units lies in the surrounding
    /// 3×3×3 block.
    /// </summary>
    private static long Cell(Vector3 p){long x=(int)Math.Floor(p.x/2),y=(int)Math.Floor(p.y/2),z=(int)Math.Floor(p.z/2);return ((x+2048)<<24)^((y+2048)<<12)^(z+2048);}        private static void Separate(PlanetData p)
    {
        var pool=p.data.veinPool; var g=new Dictionary<long,List<int>>(); int i;
        for(i=1;i<p.data.veinCursor;i++) if(pool[i].id==i){long k=Cell(pool[i].pos); if(!g.TryGetValue(k,out var s))g[k]=s=new();s.Add(i);}
        for(i=1;i<p.data.veinCursor;i++) if(pool[i].id==i && (int)pool[i].type>=21){
            Vector3 o=pool[i].pos,n=o.normalized,t=Vector3.Cross(n,Vector3.up).normalized;if(t.sqrMagnitude<.1f)t=Vector3.Cross(n,Vector3.right).normalized;
            // Tries the original spot, then up to seven steps of 2.5 units along a tangent, each
            // projected back onto the terrain height.
            for(int k=0;k<8;k++){Vector3 cand=k==0?o:(o+t*(k*2.5f)).normalized*p.data.QueryHeight((o+t*(k*2.5f)).normalized);bool ok=true;
                // Only veins of a different type within 2 units (squared 4) block a candidate.
                for(int x=-1;x<=1&&ok;x++)for(int y=-1;y<=1&&ok;y++)for(int z=-1;z<=1&&ok;z++)if(g.TryGetValue(Cell(cand+new Vector3(x*2,y*2,z*2)),out var others))foreach(int q in others)if(q!=i&&pool[q].type!=pool[i].type&&(pool[q].pos-cand).sqrMagnitude<4f){ok=false;break;}
                // The first clear candidate ends the search. A moved vein leaves its cell and
                // joins the new one, so later veins test against its new position. Candidates
                // below the radius leave the vein where it was.
                if(ok){if(k>0&&cand.magnitude>=p.radius){g[Cell(o)].Remove(i);pool[i].pos=cand;if(!g.TryGetValue(Cell(cand),out var s))g[Cell(cand)]=s=new();s.Add(i);}break;}}
        }
    }
    internal static void Install(Harmony h)
    {
        var vein=AccessTools.TypeByName("GalacticScale.GSVeinType");
        if(vein!=null)
        {
            var s=AccessTools.Field(vein,"saneVeinTypes")?.GetValue(null) as System.Collections.IDictionary;
            var i=AccessTools.Field(vein,"insaneVeinTypes")?.GetValue(null) as System.Collections.IDictionary;
            foreach(var m in new KeyValuePair<int,string>[]{new(21,"Nebulita"),new(23,"Horizontita"),new(24,"Neutronita"),new(22,"Aurita"),new(25,"Germanita"),new(26,"Circonita"),new(27,"Magma"),new(28,"Mercurio")})
            {if(s!=null)s[m.Value]=(EVeinType)(byte)m.Key;if(i!=null)i[(EVeinType)(byte)m.Key]=m.Value;}
        }
        foreach(var t in typeof(PlanetAlgorithm).Assembly.GetTypes().Where(t=>typeof(PlanetAlgorithm).IsAssignableFrom(t))){var m=t.GetMethod("GenerateVeins",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly);if(m!=null)h.Patch(m,postfix:new HarmonyMethod(typeof(WorldResources29B),nameof(Generated)) { priority = Priority.Last });}
        foreach(var m in new[]{AccessTools.Method(typeof(UIPlanetDetail),nameof(UIPlanetDetail.OnPlanetDataSet)),AccessTools.Method(typeof(UIStarDetail),nameof(UIStarDetail.OnStarDataSet))})h.Patch(m,transpiler:new HarmonyMethod(typeof(WorldResources29B),nameof(Bounds)) { priority = Priority.Last });
        foreach(var t in new[]{"GalacticScale.PatchOnUIPlanetDetail:OnPlanetDataSet7Prefix","GalacticScale.PatchOnUIStarDetail:OnStarDataSet2"})
        {var p=t.Split(':');var ty=AccessTools.TypeByName(p[0]);var m=ty==null?null:AccessTools.Method(ty,p[1]);if(m!=null)h.Patch(m,transpiler:new HarmonyMethod(typeof(WorldResources29B),nameof(Bounds)) { priority = Priority.Last });}
        var b=AccessTools.TypeByName("Astral.GenesisBridge.BridgeBootstrap");
        var pub=b!=null && (bool)b.GetField("Active").GetValue(null)?AccessTools.TypeByName("Astral.GenesisBridge.AddVeinPatches"):AccessTools.TypeByName("ProjectGenesis.Patches.AddVeinPatches");
        h.Patch(AccessTools.Method(pub,"RefVeinDataToAnimDataState"),prefix:new HarmonyMethod(typeof(WorldResources29B),nameof(ColorRef)));
        h.Patch(AccessTools.Method(pub,"VeinDataToAnimDataState"),prefix:new HarmonyMethod(typeof(WorldResources29B),nameof(ColorValue)));
        h.Patch(AccessTools.Method(typeof(UIPlanetDetail),nameof(UIPlanetDetail.OnPlanetDataSet)),postfix:new HarmonyMethod(typeof(WorldResources29B),nameof(PlanetCaption)));
    }
    private static void Generated(PlanetAlgorithm __instance)=>Convert(__instance==null?null:(PlanetData)AlgorithmPlanet.GetValue(__instance));
    /// <summary>
    /// Every constant 25 in the patched methods becomes 29, so loops bounded by 25 also reach vein
    /// types 25–28. Any other literal 25 in those methods changes too.
    /// </summary>
    private static IEnumerable<CodeInstruction> Bounds(IEnumerable<CodeInstruction> code){foreach(var i in code){if(i.LoadsConstant(25)){i.opcode=OpCodes.Ldc_I4;i.operand=29;}yield return i;}}
    /// <summary>
    /// Packed with red in the low byte and alpha in the high byte.
    /// </summary>
    private static uint Packed(int id){var c=id switch{25=>new Color(.94f,.34f,.68f),26=>new Color(.04f,.48f,.43f),27=>new Color(.95f,.22f,.08f),28=>new Color(.66f,.82f,.92f),_=>new Color(1f,.85f,.12f)};Color32 u=c;return (uint)u.a<<24|(uint)u.b<<16|(uint)u.g<<8|u.r;}
    /// <summary>
    /// Returning false skips the original method. Magma and mercury get 7, and type 18 falls to the
    /// default gold.
    /// </summary>
    private static bool ColorRef(ref VeinData __0,ref uint __result){var t=(int)__0.type;if(t is not (18 or (>=25 and <=28)))return true;__result=t>=27?7u:Packed(t);return false;}
    private static bool ColorValue(VeinData __0,ref uint __result)=>ColorRef(ref __0,ref __result);
    private static void PlanetCaption(UIPlanetDetail __instance)
    {
        var p=(PlanetData)SelectedPlanet.GetValue(__instance);var old=__instance.transform.Find("astral-geology");Text t;
        // The label is found by name and reused, so repeated calls never stack copies.
        if(old==null){var go=new GameObject("astral-geology",typeof(RectTransform),typeof(Text));go.transform.SetParent(__instance.transform,false);t=go.GetComponent<Text>();t.font=__instance.typeText.font;t.fontSize=14;t.color=new Color(.55f,.9f,1f);t.raycastTarget=false;var r=t.rectTransform;r.anchorMin=r.anchorMax=new Vector2(0,0);r.pivot=new Vector2(0,0);r.anchoredPosition=new Vector2(20,12);r.sizeDelta=new Vector2(450,40);}
        else t=old.GetComponent<Text>();
        t.text=p==null?"":(Loaded(p).Any(v=>(int)v.type==25)?"Germanite · ":"")+(Loaded(p).Any(v=>(int)v.type==26)?"Zirconite · ":"")+(Loaded(p).Any(v=>(int)v.type==27)?"Magma · ":"")+(Loaded(p).Any(v=>(int)v.type==28)?"Mercury":"");
    }
}
