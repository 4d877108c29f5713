using System.Collections.Generic; using HarmonyLib; using UnityEngine;
namespace MelsaNex;
internal static class TerrainVisuals
{
 static readonly HashSet<Heightmap> Painted=new HashSet<Heightmap>();
 [HarmonyPatch(typeof(Heightmap),nameof(Heightmap.RebuildRenderMesh))] static class RebuildPatch
 {
  /// <summary>
  /// Vertices inside an area take the Meadows colour, so the terrain shows no snow there; a tile
  /// left with none of them is forgotten.
  /// </summary>
  static void Postfix(Heightmap __instance)
  {
   var mesh=__instance.m_renderMesh;if(!mesh)return;
   // A tile that no enabled ward reaches has no vertex to paint, so its mesh is not read at all.
   if(!Reaches(__instance)){Painted.Remove(__instance);return;}
   var vertices=mesh.vertices;var colors=mesh.colors;var meadows=Heightmap.GetBiomeColor(Heightmap.Biome.Meadows);bool painted=false;
   for(int i=0;i<vertices.Length;i++)if(IxrevioAreas.Contains(__instance.transform.TransformPoint(vertices[i]))){colors[i]=meadows;painted=true;}
   if(painted){mesh.colors=colors;Painted.Add(__instance);}else Painted.Remove(__instance);
  }
 }
 /// <summary>
 /// Whether an enabled ward reaches the tile; the tile's half diagonal is its radius.
 /// </summary>
 static bool Reaches(Heightmap hm)=>IxrevioAreas.Intersects(hm.transform.position,hm.m_width*hm.m_scale*.7072f);
 /// <summary>
 /// Rebuilds each loaded tile that an enabled ward reaches or that was painted before, so snow
 /// returns where a ward was disabled or removed.
 /// </summary>
 internal static void Refresh()
 {
  Painted.RemoveWhere(hm=>!hm);
  foreach(var hm in Heightmap.GetAllHeightmaps())if(hm&&(Painted.Contains(hm)||Reaches(hm)))hm.RebuildRenderMesh();
 }
 /// <summary>
 /// Stopping is set, so Contains is false and each painted tile comes back native.
 /// </summary>
 internal static void RestoreAll(){foreach(var hm in new List<Heightmap>(Painted))if(hm)hm.RebuildRenderMesh();Painted.Clear();}
}
