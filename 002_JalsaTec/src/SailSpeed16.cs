/*
 * Transpiles PlayerMove_Sail.GameTick to raise acceleration and braking and to cap the speed read
 * from maxSailSpeed. A first pass over copied instructions rewrites chosen double constants and
 * marks max_acc loads. An acceleration span opens at each .02 constant and closes at the next
 * UseSailEnergy call. The counts are checked before anything is yielded, so a mismatch throws with
 * nothing emitted. A second pass inserts the helper calls after the marked loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
namespace JalsaTec{[HarmonyPatch(typeof(PlayerMove_Sail),"GameTick")]internal static class SailSpeed16{internal const float CruiseLimit=5000f;internal const double AccelerationFactor=2.5,BrakeFactor=1.2;
 /// <summary>
 /// Caps the native limit at 5000 and never raises it.
 /// </summary>
 internal static float BoostLimit(float nativeLimit){return Math.Min(CruiseLimit,nativeLimit);}
 /// <summary>
 /// 7 becomes 17.5.
 /// </summary>
 internal static double BoostAcceleration(double value){return value*AccelerationFactor;}
 internal static double AccelerationEnergyFactor(){return 1;}
 [HarmonyTranspiler] static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions){
  // Operand edits are made on these copies.
  var body=instructions.Select(i=>new CodeInstruction(i)).ToList();
  var maxSpeed=AccessTools.Field(typeof(Mecha),"maxSailSpeed");
  var maxAcc=AccessTools.Field(typeof(PlayerMove_Sail),"max_acc");
  var spend=AccessTools.Method(typeof(PlayerMove_Sail),"UseSailEnergy",new[]{typeof(double),typeof(double)});
  var limit=AccessTools.Method(typeof(SailSpeed16),nameof(BoostLimit));
  var acc=AccessTools.Method(typeof(SailSpeed16),nameof(BoostAcceleration));
  var acceleratorCalls=new HashSet<int>();
  bool inAcc=false;int targetCount=0,accCount=0,callCount=0,energyCount=0,brakeCount=0,maxCount=0;
  for(int index=0;index<body.Count;index++){var instruction=body[index];
   // .02 becomes .05 and opens an acceleration span.
   if(instruction.opcode==OpCodes.Ldc_R8&&instruction.operand is double target&&target==.02){instruction.operand=target*AccelerationFactor;inAcc=true;targetCount++;}
   if(inAcc&&instruction.opcode==OpCodes.Ldc_R8&&instruction.operand is double acceleration&&acceleration==7){instruction.operand=acceleration*AccelerationFactor;accCount++;}
   if(inAcc&&instruction.opcode==OpCodes.Ldfld&&Equals(instruction.operand,maxAcc)){acceleratorCalls.Add(index);callCount++;}
   // The energy argument must be the ldc.r8 1 just before the call; AccelerationEnergyFactor
   // returns 1, so the cost stays the same and the span closes.
   if(instruction.Calls(spend)){if(!inAcc||index==0||body[index-1].opcode!=OpCodes.Ldc_R8||!Equals(body[index-1].operand,1d))throw new InvalidOperationException("JOSE18: patrón de energía de aceleración inesperado.");body[index-1].operand=AccelerationEnergyFactor();energyCount++;inAcc=false;}
   // Only after the second energy call: .008 becomes .0096.
   if(energyCount==2&&instruction.opcode==OpCodes.Ldc_R8&&instruction.operand is double brake&&brake==.008){instruction.operand=brake*BrakeFactor;brakeCount++;}
   if(instruction.opcode==OpCodes.Ldfld&&Equals(instruction.operand,maxSpeed))maxCount++;}
  // Expected counts are two targets, four 7 constants, four max_acc loads, two energy calls, one
  // brake constant and one maxSailSpeed load.
  if(!(targetCount==2&&accCount==4&&callCount==4&&energyCount==2&&brakeCount==1)||!(maxCount==1))throw new InvalidOperationException("JOSE18: IL de vuelo incompatible: "+targetCount+","+accCount+","+callCount+","+energyCount+","+brakeCount+","+maxCount);
  // BoostAcceleration runs on the value just loaded from max_acc, and BoostLimit on the value from
  // maxSailSpeed.
  for(int i=0;i<body.Count;i++){yield return body[i];if(acceleratorCalls.Contains(i))yield return new CodeInstruction(OpCodes.Call,acc);
   if(body[i].opcode==OpCodes.Ldfld&&Equals(body[i].operand,maxSpeed))yield return new CodeInstruction(OpCodes.Call,limit);}}}}
