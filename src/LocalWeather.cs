/*
 * Shelters players and precipitation inside IXREVIO areas. A transpiler makes the player's cold,
 * freezing and wet checks read false inside an area. TickVisuals, called periodically, throttles
 * itself to ten passes a second and kills rain or snow particles that lie inside an area, caching
 * the current weather's particle systems and one reusable buffer per system; Clear drops those
 * caches.
 */
using System; using System.Collections.Generic; using System.Linq;using System.Reflection; using System.Reflection.Emit; using HarmonyLib; using UnityEngine;
namespace MelsaNex;
internal static class LocalWeather
{
 static readonly FieldInfo CurrentParticles=AccessTools.Field(typeof(EnvMan),"m_currentPSystems");
 static readonly FieldInfo CurrentEnvironment=AccessTools.Field(typeof(EnvMan),"m_currentEnv");
 static readonly Dictionary<ParticleSystem,ParticleSystem.Particle[]> Buffers=new Dictionary<ParticleSystem,ParticleSystem.Particle[]>();
 static readonly List<ParticleSystem> Systems=new List<ParticleSystem>();static GameObject[]?LastRoots;static float NextParticleCheck;static bool VisualsFailed,BudgetWarning;

 [HarmonyPatch(typeof(Player),nameof(Player.UpdateEnvStatusEffects))] static class PlayerWeatherPatch
 {
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
   var code=new List<CodeInstruction>(instructions);var cold=AccessTools.Method(typeof(EnvMan),nameof(EnvMan.IsCold));var freezing=AccessTools.Method(typeof(EnvMan),nameof(EnvMan.IsFreezing));var wet=AccessTools.Method(typeof(EnvMan),nameof(EnvMan.IsWet));int count=0;
   foreach(var i in code)if(i.Calls(cold)||i.Calls(freezing)||i.Calls(wet))count++;
   if(count!=3){Debug.LogWarning("[IXREVIO Green house] Player weather method changed; local exposure patch was not applied.");return code;}
   // After each call its bool result is on the stack; pushing this and calling
   // EnvironmentalExposure consumes both and leaves the filtered bool in its place.
   var result=new List<CodeInstruction>();foreach(var i in code){result.Add(i);if(i.Calls(cold)||i.Calls(freezing)||i.Calls(wet)){result.Add(new CodeInstruction(OpCodes.Ldarg_0));result.Add(new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(LocalWeather),nameof(EnvironmentalExposure))));}}return result;
  }
 }
 static bool EnvironmentalExposure(bool nativeValue,Player player)=>nativeValue&&(!player||!IxrevioAreas.Contains(player.transform.position));
 internal static void TickVisuals()
 {
  // Any exception turns filtering off for the rest of the session instead of failing on every
  // tick.
  if(VisualsFailed||Time.unscaledTime<NextParticleCheck)return;NextParticleCheck=Time.unscaledTime+.1f;
  try{CullParticles();}catch(Exception e){VisualsFailed=true;Debug.LogWarning("[IXREVIO Green house] Local precipitation filter disabled safely: "+e.Message);}
 }
 static void CullParticles()
 {
  if(!IxrevioAreas.HasAny||!EnvMan.instance||!Player.m_localPlayer)return;if(CurrentParticles==null||CurrentEnvironment==null)throw new MissingFieldException("Native weather particle fields changed.");
  var env=CurrentEnvironment.GetValue(EnvMan.instance)as EnvSetup;if(env==null||(!env.m_isWet&&!env.m_isFreezing&&env.m_snowBuildup<=0))return;
  var roots=CurrentParticles.GetValue(EnvMan.instance)as GameObject[];
  // Systems, including inactive children, are collected again only when EnvMan swaps its particle
  // root array.
  if(roots!=LastRoots){Systems.Clear();Buffers.Clear();LastRoots=roots;if(roots!=null)foreach(var r in roots)if(r)Systems.AddRange(r.GetComponentsInChildren<ParticleSystem>(true));}
  // At most 32768 particles are handled per pass and any single system above 16384 is skipped;
  // e.g. systems of 12000, 15000 and 9000 leave 5768 after the second, so the third is skipped.
  int budget=32768;foreach(var ps in Systems){if(!ps||!ps.gameObject.activeInHierarchy||ps.particleCount==0)continue;var main=ps.main;int live=ps.particleCount;if(live>16384||live>budget){if(!BudgetWarning){BudgetWarning=true;Debug.LogWarning("[IXREVIO Green house] Large weather particle system skipped to preserve frame time and outside particles.");}continue;}budget-=live;ParticleSystem.Particle[]?buffer;
   if(!Buffers.TryGetValue(ps,out buffer)||buffer.Length<live){buffer=new ParticleSystem.Particle[live];Buffers[ps]=buffer;}int exact=ps.GetParticles(buffer);bool changed=false;Transform?space=main.simulationSpace==ParticleSystemSimulationSpace.Custom?main.customSimulationSpace:ps.transform;
   // Positions in local or custom simulation space are first converted to world space; a zero
   // remaining lifetime kills the particle.
   for(int i=0;i<exact;i++){Vector3 point=buffer[i].position;if(main.simulationSpace!=ParticleSystemSimulationSpace.World&&space)point=space.TransformPoint(point);if(!IxrevioAreas.Intersects(point,0f)||!IxrevioAreas.Contains(point))continue;buffer[i].remainingLifetime=0;changed=true;}
   if(changed)ps.SetParticles(buffer,exact);}
 }
 internal static void Clear(){Buffers.Clear();Systems.Clear();LastRoots=null;}
}
