/*
 * Rewrites the airplane controller's Drive method with Harmony, so this mod can turn on the branch
 * that Drive normally gates on heading hold. Install first checks that Drive and ComputeYaw exist
 * and that the SHA-256 digests of their IL match fixed values, and patches only then. Transpile
 * replaces the second HeadingHoldEnabled read in Drive with a call to MechJebYawBridge.YawEnabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;

namespace WaypointNavigator {
public static class HarmonyYawPatch {
 const string Id="MechJebWaypointNavigator.YawBridge";
 /// <summary>
 /// installed remembers only the last patched type, so repeated calls for that type return at once.
 /// </summary>
 static Type installed; public static void Install(Type controller){if(installed==controller)return;var run=controller.GetMethod("Drive");var compute=controller.GetMethod("ComputeYaw",BindingFlags.Instance|BindingFlags.NonPublic);
  if(run==null||compute==null||Hash(run)!="839f6972d878ad4cd3572a1fc55ec5a1240eca2a445ea5e624bf345d4a374a52"||Hash(compute)!="fc1be824ab4ecc296a91016b01cbf24adb5ccaa61bfbb75a5adadfaeed819917")throw new UnsupportedYawBridgeException("Unverified MechJeb aircraft controller: yaw bridge not applied");
  // A failed patch removes this Id's transpiler again and rethrows, leaving installed unchanged.
  var h=new Harmony(Id);try{h.Patch(run,transpiler:new HarmonyMethod(typeof(HarmonyYawPatch).GetMethod("Transpile")){priority=Priority.Last});installed=controller;}catch{h.Unpatch(run,HarmonyPatchType.Transpiler,Id);throw;}}
 static string Hash(MethodInfo method){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(method.GetMethodBody().GetILAsByteArray())).Replace("-","").ToLowerInvariant();}
 public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions){var list=new List<CodeInstruction>(instructions);var hits=new List<int>();for(int i=0;i<list.Count;i++){var f=list[i].operand as FieldInfo;if(list[i].opcode==OpCodes.Ldfld&&f!=null&&f.Name=="HeadingHoldEnabled"&&f.DeclaringType.FullName=="MuMech.MechJebModuleAirplaneAutopilot")hits.Add(i);}
  // The replaced load follows ldarg.0, so the controller stays on the stack and becomes
  // YawEnabled's argument, and brfalse then branches on that result.
  if(hits.Count!=2)throw new InvalidOperationException("Unexpected MechJeb heading/yaw gates");int gate=hits[1];if(gate==0||list[gate-1].opcode!=OpCodes.Ldarg_0||gate+1>=list.Count||(list[gate+1].opcode!=OpCodes.Brfalse&&list[gate+1].opcode!=OpCodes.Brfalse_S))throw new InvalidOperationException("Unexpected MechJeb yaw branch");list[gate].opcode=OpCodes.Call;list[gate].operand=typeof(MechJebYawBridge).GetMethod("YawEnabled");return list;}
}
}
