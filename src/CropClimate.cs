/*
 * Harmony patches that let crops inside IXREVIO areas ignore their climate limits: during a
 * plant's health update its biome gains Mountain and it tolerates cold, the roof check reports no
 * roof, a third-party gourd's upward roof ray is answered as clear, and placement ghosts of
 * biome-limited plants accept Mountain.
 */
using HarmonyLib;
using System;
using System.Collections.Generic; using System.Linq;using System.Reflection; using System.Reflection.Emit; using UnityEngine;
namespace MelsaNex;

[HarmonyPatch(typeof(Plant),nameof(Plant.UpdateHealth))]
internal static class CropClimate
{
 internal struct Snapshot { internal bool Changed; internal bool Cold; internal Heightmap.Biome Biome; }
 [HarmonyPrefix] static void Prefix(Plant __instance,out Snapshot __state)
 {
  __state=new Snapshot();
  // The default snapshot has Changed false, so the finalizer leaves plants outside areas
  // untouched.
  if(!__instance||!IxrevioAreas.Contains(__instance.transform.position))return;
  __state=new Snapshot{Changed=true,Cold=__instance.m_tolerateCold,Biome=__instance.m_biome};
  __instance.m_biome|=Heightmap.Biome.Mountain;__instance.m_tolerateCold=true;
 }
 /// <summary>
 /// A Harmony finalizer runs even if UpdateHealth throws, so the temporary biome and cold flags are
 /// restored either way.
 /// </summary>
 [HarmonyFinalizer] static void Finalizer(Plant __instance,Snapshot __state)
 {if(!__state.Changed||!__instance)return;__instance.m_biome=__state.Biome;__instance.m_tolerateCold=__state.Cold;}
}

[HarmonyPatch(typeof(Plant),nameof(Plant.HaveRoof))] internal static class CropRoofClimate { [HarmonyPrefix] static bool Prefix(Plant __instance,ref bool __result){if(__instance&&IxrevioAreas.Contains(__instance.transform.position)){__result=false;return false;}return true;}}

[HarmonyPatch] internal static class GourdRoofClimate
{
 static MethodInfo Find()=>AccessTools.Method(AccessTools.TypeByName("SmeagsPumpkin.GourdVine"),"HasRoom",new[]{typeof(int)});
 static bool Prepare()=>Find()!=null;static MethodBase TargetMethod()=>Find();
 /// <summary>
 /// Only a straight-up ray of length 8 starting inside an area is reported as clear; every other
 /// call goes to Physics.Raycast with the same arguments.
 /// </summary>
 static bool RoofRay(Vector3 origin,Vector3 direction,float distance,int layerMask,QueryTriggerInteraction triggers)
 { if(direction==Vector3.up&&Math.Abs(distance-8)<.001f&&IxrevioAreas.Contains(origin))return false; return Physics.Raycast(origin,direction,distance,layerMask,triggers); }
 static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
 {
  var code=instructions.ToList();MethodInfo ray=AccessTools.Method(typeof(Physics),nameof(Physics.Raycast),new[]{typeof(Vector3),typeof(Vector3),typeof(float),typeof(int),typeof(QueryTriggerInteraction)});
  var calls=code.Where(c=>c.Calls(ray)).ToArray();if(calls.Length!=1){Debug.LogWarning("[IXREVIO Green house] Gourd roof compatibility skipped: unknown HasRoom ray contract.");return code;}
  // RoofRay has Raycast's parameter list and return type, so swapping the call target leaves the
  // stack unchanged.
  calls[0].opcode=OpCodes.Call;calls[0].operand=AccessTools.Method(typeof(GourdRoofClimate),nameof(RoofRay));return code;
 }
}

[HarmonyPatch(typeof(Player),nameof(Player.UpdatePlacementGhost))] internal static class CropPlacementClimate
{
 static Heightmap.Biome AllowedBiomes(Piece piece){var b=piece.m_onlyInBiome;return b!=Heightmap.Biome.None&&piece.GetComponent<Plant>()&&IxrevioAreas.Contains(piece.transform.position)?b|Heightmap.Biome.Mountain:b;}
 [HarmonyTranspiler] static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
 {
  var code=instructions.ToList();var field=AccessTools.Field(typeof(Piece),nameof(Piece.m_onlyInBiome));
  var reads=code.Where(c=>c.opcode==OpCodes.Ldfld&&Equals(c.operand,field)).ToArray();
  if(reads.Length!=2){BepInEx.Logging.Logger.CreateLogSource("IXREVIO Crop Placement").LogWarning($"Expected two Piece.m_onlyInBiome reads; greenhouse placement relaxation disabled for this game version.");return code;}
  // ldfld consumes the Piece reference and pushes the field, and a static call taking Piece and
  // returning Biome has the same stack effect. Example: a Meadows-only plant ghost inside an area
  // yields Meadows|Mountain; None, meaning unrestricted, is left alone.
  var method=AccessTools.Method(typeof(CropPlacementClimate),nameof(AllowedBiomes));foreach(var read in reads){read.opcode=OpCodes.Call;read.operand=method;}return code;
 }
}
