/*
 * Changes the working power of tiered buildings and doubles Dyson sail and shell output.
 * CaptureGenesis must run before Apply, because Apply reads Genesis for 2011–2014, 2307, 2308 and
 * 2310 and throws if any of them was not captured. Apply only changes prefab descriptors.
 * Consumers that already exist keep their old values until RefreshFactory or RefreshAll copies the
 * new ones into each power consumer pool. The Import postfix does the same for factories loaded
 * from a save. Report writes the old and new values side by side, in MW, to a text file.
 */
using HarmonyLib; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; namespace JalsaTec { [HarmonyPatch] internal static class PowerBalance21 {
 /// <summary>
 /// Genesis maps an item id to its workEnergyPerTick as it was before Apply ran; only ids in
 /// Originals are captured.
 /// </summary>
 internal static readonly Dictionary<int,long> Genesis=new Dictionary<int,long>(); internal static readonly int[] Originals={2303,2304,2305,2302,2315,2011,2012,2013,2014,2307,2308,2310};
 /// <summary>
 /// In each line, an item's position is its tier and indexes TierPower, so a line may hold at most
 /// five ids. Targets lists every id whose live consumers RefreshFactory updates.
 /// </summary>
 static readonly int[][] Lines={new[]{2303,8269,2304,8270,2305},new[]{2302,8253,2315,8271,8272}}; static readonly HashSet<int> Targets=new HashSet<int>(Lines.SelectMany(l=>l).Concat(new[]{2011,2012,2013,2014,8283,8284,8285}));
 /// <summary>
 /// Values are per tick; at the 60 ticks per second the report assumes, 8_333 is about 0.5 MW,
 /// 50_000 is 3 MW and 208_333 is about 12.5 MW.
 /// </summary>
 static readonly long[] TierPower={8_333,15_000,50_000,116_667,208_333};
 /// <summary>
 /// Clearing first keeps repeated captures from mixing in old entries; ids with no item or no
 /// prefab are left out.
 /// </summary>
 internal static void CaptureGenesis(){Genesis.Clear(); foreach(var id in Originals){ItemProto p=LDB.items.Select(id); if(p?.prefabDesc!=null) Genesis[id]=p.prefabDesc.workEnergyPerTick;}}
 internal static void Apply(){
  foreach(var line in Lines)for(int i=0;i<line.Length;i++)LDB.items.Select(line[i]).prefabDesc.workEnergyPerTick=TierPower[i];
  // The multipliers scale the captured value, e.g. a Genesis value of 1000 for 2012 becomes 1250;
  // rounding avoids truncating fractional results.
  int[] ids={2011,2012,2013,2014}; double[] mul={1,1.25,2,4}; for(int i=0;i<ids.Length;i++)LDB.items.Select(ids[i]).prefabDesc.workEnergyPerTick=(long)Math.Round(Genesis[ids[i]]*mul[i]);
  // checked makes an overflow throw instead of wrapping. For 8284, the multiply by 5 comes before
  // the integer division by 2, e.g. 1001 gives 5005/2 = 2502.
  LDB.items.Select(8283).prefabDesc.workEnergyPerTick=checked(Genesis[2307]*8); LDB.items.Select(8284).prefabDesc.workEnergyPerTick=checked(Genesis[2308]*5)/2; LDB.items.Select(8285).prefabDesc.workEnergyPerTick=checked(Genesis[2310]*2);
  // Empties the static ModelPowerCosts dictionary of ProjectGenesis by reflection; if the
  // assembly, type or field is missing, or the value is not an IDictionary, nothing happens.
  var pg=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a=>a.GetName().Name=="ProjectGenesis")?.GetType("ProjectGenesis.Patches.PlanetFocusPatches"); (pg==null?null:AccessTools.Field(pg,"ModelPowerCosts")?.GetValue(null) as System.Collections.IDictionary)?.Clear();
 }
 /// <summary>
 /// Slot 0 is skipped, as are slots whose id differs from their index and entity ids outside the
 /// entity pool. Both work and idle power are copied from the prefab.
 /// </summary>
 internal static void RefreshFactory(PlanetFactory factory){if(factory==null||factory.powerSystem==null||factory.powerSystem.consumerPool==null||factory.entityPool==null)return; var pool=factory.powerSystem.consumerPool; for(int i=1;i<pool.Length;i++){int eid=pool[i].entityId; if(pool[i].id!=i||eid<=0||eid>=factory.entityPool.Length)continue; int item=factory.entityPool[eid].protoId; if(!Targets.Contains(item))continue; var desc=LDB.items.Select(item)?.prefabDesc; if(desc==null)continue; pool[i].workEnergyPerTick=desc.workEnergyPerTick; pool[i].idleEnergyPerTick=desc.idleEnergyPerTick;}}
 internal static void RefreshAll(){if(GameMain.data?.factories!=null)foreach(var factory in GameMain.data.factories)RefreshFactory(factory);}
 [HarmonyPatch(typeof(PlanetFactory),"Import"), HarmonyPostfix] static void Imported(PlanetFactory __instance)=>RefreshFactory(__instance);
 /// <summary>
 /// Runs after other Init postfixes, so it doubles whatever they have set; checked makes an
 /// overflow throw.
 /// </summary>
 [HarmonyPatch(typeof(DysonSphere),"Init"), HarmonyPostfix, HarmonyPriority(Priority.Last)] static void SailPower(DysonSphere __instance){__instance.energyGenPerSail=checked(__instance.energyGenPerSail*2); __instance.energyGenPerShell=DoubleSail(__instance.energyGenPerShell);}
 internal static long DoubleSail(long genesisPerTick)=>checked(genesisPerTick*2);
 /// <summary>
 /// Per-tick values become MW as value × 60 / 1,000,000; ids with no captured value are labelled
 /// "variante Jose".
 /// </summary>
 internal static string BuildReport(long vanillaSailPerTick){var t=new StringBuilder("JOSE21 ENERGIA | Datos del juego instalado\nPotencias base de trabajo; receta, proliferación, focos, inactividad y red pueden variar el consumo real.\n"); foreach(var line in Lines)foreach(var id in line){var p=LDB.items.Select(id); t.AppendLine($"{id} {Localization.Translate(p.Name)} | Genesis={(Genesis.ContainsKey(id)?(Genesis[id]*60.0/1_000_000).ToString("0.######")+" MW":"variante Jose")} | JOSE21={p.prefabDesc.workEnergyPerTick*60.0/1_000_000:0.######} MW");}
 // The sail figures are all derived from the given vanilla per-tick value, multiplied by 1, 8 or
 // 16 and converted to kW, not read from a live sphere.
 foreach(var id in new[]{2011,2012,2013,2014,2307,8283,2308,8284,2310,8285}){var p=LDB.items.Select(id); t.AppendLine($"{id} {Localization.Translate(p.Name)} | Genesis={(Genesis.ContainsKey(id)?(Genesis[id]*60.0/1_000_000).ToString("0.######")+" MW":"variante Jose")} | JOSE21={p.prefabDesc.workEnergyPerTick*60.0/1_000_000:0.######} MW");} t.AppendLine("VELA a factor de luminosidad Dyson=1, antes de pérdidas del receptor:"); t.AppendLine($"Configuracion base juego={vanillaSailPerTick*60.0/1000} kW | Genesis (x8)={vanillaSailPerTick*8*60.0/1000} kW | JOSE20=Genesis | Astral43 (x16)={vanillaSailPerTick*16*60.0/1000} kW"); return t.ToString();}
 /// <summary>
 /// Creates the BepInEx config folder if needed and overwrites the report each time.
 /// </summary>
 internal static void Report(){Directory.CreateDirectory(BepInEx.Paths.ConfigPath); File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath,"JOSE_Energia_21.txt"),BuildReport(Configs.freeMode.solarSailEnergyPerTick));}
}}
