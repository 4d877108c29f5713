/*
 * Adds growth at night near the centre of Mountain wards. A NightGrowthState component is attached
 * to qualifying plants and to four gourd vines from another mod, found by reflection; on the
 * owning client it samples every half second and, while consecutive samples are eligible and
 * healthy, adds bonus seconds to a float in the object's ZDO. For plants a TimeSincePlanted
 * postfix adds that stored bonus to the elapsed time, while vines are credited in their own
 * progress value. Bind must run before patching so the gourd type is known.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MelsaNex;

internal static class NightGrowth
{
 internal const string BonusKey = "ixrevio_night_growth_bonus_v1";
 internal const float RadiusFraction = .35f;
 internal static ConfigEntry<float> BonusPercent;
 internal static readonly HashSet<NightGrowthState> States = new HashSet<NightGrowthState>();
 internal static Type GourdType { get; private set; }
 internal static MethodInfo GourdHasRoom { get; private set; }

 internal static void Bind(ConfigFile config)
 {
  GourdType = AccessTools.TypeByName("SmeagsPumpkin.GourdVine");
  GourdHasRoom = GourdType == null ? null : AccessTools.Method(GourdType, "HasRoom", new[] { typeof(int) });
  BonusPercent = config.Bind("Night growth", "BonusPercent", 20f, new ConfigDescription("Additional growth rate while a healthy loaded owned crop stays at night within the central 35% radius of an active Mountain IXREVIO ward. 20 means 1.20x progress, not a 20% shorter duration. No offline bonus or stacking.", new AcceptableValueRange<float>(0f, 100f)));
 }
 /// <summary>
 /// Percent to fraction: 20 gives 0.2, and 0.2 is also used before Bind has run.
 /// </summary>
 internal static float Rate => BonusPercent == null ? .2f : Mathf.Clamp(BonusPercent.Value, 0f, 100f) * .01f;
 /// <summary>
 /// Both the point and the ward must sample as Mountain, and the horizontal distance must be within
 /// 35% of the ward radius; a 20 m radius admits crops within 7 m.
 /// </summary>
 internal static bool Eligible(Vector3 p)
 {
  if (Plugin.Stopping || !EnvMan.instance || !EnvMan.IsNight() || Rate <= 0f) return false;
  var local = Heightmap.FindHeightmap(p);
  if (!local || local.GetBiome(p, .02f) != Heightmap.Biome.Mountain) return false;
  foreach (var ward in IxrevioAreas.Wards)
   if (ward && ward.Enabled && ward.Area)
   {
    var wardHeightmap = Heightmap.FindHeightmap(ward.transform.position);
    if (!wardHeightmap || wardHeightmap.GetBiome(ward.transform.position, .02f) != Heightmap.Biome.Mountain) continue;
    if (Utils.DistanceXZ(p, ward.transform.position) <= ward.Area.m_radius * RadiusFraction) return true;
   }
  return false;
 }
 /// <summary>
 /// A Plant qualifies only if some grown prefab is pickable or is a gourd vine; one tower vine
 /// prefab is excluded by name.
 /// </summary>
 internal static bool Crop(Plant p) => p && p.m_grownPrefabs != null && Utils.GetPrefabName(p.gameObject) != "SmeagsPumpkin_SwampTowerVinePlant" && HasPickableStage(p.m_grownPrefabs);
 static bool HasPickableStage(GameObject[] prefabs)
 {
  foreach (var prefab in prefabs)
   if (prefab && (prefab.GetComponent<Pickable>() || (GourdType != null && prefab.GetComponent(GourdType)))) return true;
  return false;
 }
 internal static bool CultivatedGourd(Component c)
 {
  if (!c || GourdType == null || c.GetType() != GourdType) return false;
  string n=Utils.GetPrefabName(c.gameObject);return n=="SmeagsPumpkin_PumpkinVine"||n=="SmeagsPumpkin_KabochaVine"||n=="SmeagsPumpkin_CrookneckVine"||n=="SmeagsPumpkin_HoneynutVine";
 }
 internal static void Attach(Component c)
 {
  if (Plugin.Stopping || !c || c.GetComponent<NightGrowthState>()) return;
  if (c is Plant crop ? Crop(crop) : CultivatedGourd(c)) c.gameObject.AddComponent<NightGrowthState>();
 }
 internal static void Clear()
 {
  // Destroy is deferred to the end of the frame, so CancelInvoke stops sampling at once; looping
  // over a copy keeps the loop independent of the set.
  foreach (var state in new List<NightGrowthState>(States)) if (state)
   {
    state.CancelInvoke();
    UnityEngine.Object.Destroy(state);
   }
  States.Clear();
 }
 internal static double Earned(Plant plant)
 {
  var view = plant ? plant.GetComponent<ZNetView>() : null;
  if (!view || !view.IsValid()) return 0d;
  float value = view.GetZDO().GetFloat(BonusKey, 0f);
  // Missing, negative or non-finite stored values count as zero seconds.
  return float.IsNaN(value) || float.IsInfinity(value) ? 0d : Math.Max(0d, value);
 }
}

[HarmonyPatch(typeof(Plant), nameof(Plant.Awake))]
internal static class NightPlantAttach
{
 static void Postfix(Plant __instance) => NightGrowth.Attach(__instance);
}

[HarmonyPatch(typeof(Plant), nameof(Plant.TimeSincePlanted))]
internal static class NightPlantElapsed
{
 static void Postfix(Plant __instance, ref double __result)
 {
  if (Plugin.Stopping) return;
  if (NightGrowth.Crop(__instance))
  {
   // Attach does nothing when the state component already exists.
   NightGrowth.Attach(__instance);
   __result += NightGrowth.Earned(__instance);
  }
 }
}

[HarmonyPatch]
internal static class NightGourdAttach
{
 static MethodInfo Find() => AccessTools.Method(NightGrowth.GourdType, "Awake");
 static bool Prepare() => Find() != null;
 static MethodBase TargetMethod() => Find();
 static void Postfix(Component __instance) => NightGrowth.Attach(__instance);
}

internal sealed class NightGrowthState : MonoBehaviour
{
 static readonly MethodInfo Status = AccessTools.Method(typeof(Plant), "GetStatus");
 Plant plant; Component vine; ZNetView view; bool sampled,previousEligible;
 long previousOwner;
 double previousWorld,previousReal;float previousRate;
 void Awake()
 {
  plant = GetComponent<Plant>();
  var type=NightGrowth.GourdType;vine=type==null?null:GetComponent(type);
  view = GetComponent<ZNetView>(); NightGrowth.States.Add(this);
 }
 void OnEnable()
 {
  // Resetting sampled keeps time spent disabled from ever counting as an earning interval.
  sampled=false;
  InvokeRepeating(nameof(Sample), .5f, .5f);
 }
 void OnDisable(){CancelInvoke();sampled=false;}
 void OnDestroy() => NightGrowth.States.Remove(this);
 internal void Sample()
 {
  if (!ZNet.instance) {
   sampled=false;
   return;
  }
  // Ticks are 100 ns units, so dividing by 1e7 gives game time in seconds.
  Step(ZNet.instance.GetTime().Ticks/1e7, Time.realtimeSinceStartupAsDouble);
 }
 internal void Step(double world, double real)
 {
  if (Plugin.Stopping || !view || !view.IsValid() || !view.IsOwner()) {
   sampled=false;
   return;
  }
  long owner = view.GetZDO().GetOwner();
  bool eligible = NightGrowth.Eligible(transform.position) && Healthy(view.GetZDO());
  float rate = NightGrowth.Rate;
  double elapsed = world - previousWorld, realElapsed = real - previousReal;
  // Only consecutive eligible samples of the same owner at most 2.5 real seconds
  // apart earn progress; game time is capped slightly above the real time elapsed.
  if (sampled && owner == previousOwner && previousEligible && eligible && elapsed > 0 && realElapsed > 0 && realElapsed <= 2.5)
  {
   // Example: samples 0.5 real seconds apart give a cap of 0.5*1.1+0.05 = 0.6; with 0.5 game
   // seconds elapsed and rate 0.2, 0.1 bonus seconds are added. The lower of the two rates is
   // used, so a config change mid-interval cannot overpay.
   double cap = realElapsed * 1.1 + .05d;
   float earned = (float)(Math.Min(elapsed, cap) * Math.Min(previousRate, rate));
   if (earned > 0 && !float.IsNaN(earned) && !float.IsInfinity(earned))
   {
    // Vines are credited in their own progress key, not in the bonus key read by Earned.
    string key = plant ? NightGrowth.BonusKey : "sgg_vine_progress";
    float current = view.GetZDO().GetFloat(key, 0);
    // The stored total is clamped to 0..1e9; a non-finite current value is left untouched.
    if(!float.IsNaN(current)&&!float.IsInfinity(current)) view.GetZDO().Set(key, Mathf.Min(1e9f, Mathf.Max(0f,current) + earned));
   }
  }
  sampled=true; previousOwner=owner; previousEligible=eligible;
  previousWorld=world;previousReal=real;previousRate=rate;
 }
 bool Healthy(ZDO z)
 {
  if (plant)
  {
   if (!NightGrowth.Crop(plant) || Status == null) return false;
   string status=Status.Invoke(plant, null)?.ToString();
   return string.Equals(status, "Healthy", StringComparison.Ordinal);
  }
  if (!NightGrowth.CultivatedGourd(vine) || !z.GetBool("sgg_vine_init", false)) return false;
  int maximum=z.GetInt("sgg_vine_capacity",0),stage=z.GetInt("sgg_vine_stage",0),picked=z.GetInt("sgg_vine_picked",0);
  // A vine earns only once initialised, past its first stage but below capacity, not fully picked
  // and with room for the next stage; e.g. capacity 3 gives mask 7, so picked = 7 means every slot
  // is taken. A missing started value defaults to stage and so fails the check.
  if(maximum<1||stage<1||stage>=maximum||(picked&((1<<maximum)-1))==((1<<maximum)-1)||z.GetInt("sgg_vine_started",stage)<stage+1)return false;
  MethodInfo room=NightGrowth.GourdHasRoom;return room!=null&&(bool)room.Invoke(vine,new object[]{stage+1});
 }
}
