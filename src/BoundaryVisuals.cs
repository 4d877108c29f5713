/*
 * Draws a faint tinted sphere around a ward as a purely local effect. Sync takes the current ward
 * and either hides the sphere, builds it lazily through Create, or moves and rescales it. Create
 * generates a unit sphere mesh, a procedural texture and a transparent material, and scaling by
 * the ward radius sizes the sphere. Dispose destroys everything Create made and clears the fields,
 * so the next visible Sync rebuilds it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
namespace MelsaNex;
internal sealed class BoundaryVisuals
{
 /// <summary>
 /// radius caches the last applied ward radius so the transform is rescaled only when it changes;
 /// warnedShader is static, so the missing-shader warning appears once per process, not once per
 /// ward.
 /// </summary>
 GameObject? root;Mesh? mesh;Material? material;Texture2D? texture;float radius;static bool warnedShader;
 internal bool Visible=>root&&root!.activeSelf;internal GameObject? Root=>root;
 internal void Sync(IxrevioWard? ward)
 {
  if(!Shows(ward)){if(root)root!.SetActive(false);return;}
  // If Create fails, root stays null and creation is tried again on every later Sync.
  if(!root&&!Create(ward.Area))return;
  root!.transform.position=ward.transform.position;
  if(radius!=ward.Area.m_radius){radius=ward.Area.m_radius;root.transform.localScale=Vector3.one*radius;}
  root.SetActive(true);
 }
 /// <summary>
 /// A ward's local visuals, the dome and the sunlight, show only while it is enabled on Mountain and
 /// the plug-in runs with a graphics device outside batch mode.
 /// </summary>
 internal static bool Shows([NotNullWhen(true)]IxrevioWard? ward)=>!(ward==null||ward.Area==null||!ward.Enabled||Plugin.Stopping
   ||Application.isBatchMode||SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null
   ||Heightmap.FindBiome(ward.transform.position)!=Heightmap.Biome.Mountain);
 bool Create(PrivateArea area)
 {
  // Prefers a Standard shader already used by the ward's own model and falls back to Shader.Find;
  // with neither, nothing is created and false is returned.
  Shader?shader=null;foreach(Material m in area.m_model.sharedMaterials)if(m&&m.shader&&m.shader.name=="Standard"){shader=m.shader;break;}
  if(!shader)shader=Shader.Find("Standard");if(!shader){if(!warnedShader){Debug.LogWarning("[IXREVIO Green house] Transparent boundary shader unavailable; visual disabled, gameplay unchanged.");warnedShader=true;}return false;}
  radius=area.m_radius;root=new GameObject("IXREVIO persistent greenhouse haze (local visual only)");int layer=LayerMask.NameToLayer("Ignore Raycast");root.layer=layer>=0?layer:0;
  // A 49 by 25 vertex grid duplicates the longitude seam so u runs fully from 0 to 1, giving 49*25
  // = 1225 vertices; each of the 24*48 quads takes 12 indices.
  mesh=new Mesh{name="MelsaNex boundary sphere"};var vertices=new Vector3[1225];var uvs=new Vector2[vertices.Length];var triangles=new int[24*48*12];int t=0;
  for(int y=0;y<=24;y++)for(int x=0;x<=48;x++){float lon=x*Mathf.PI*2f/48,lat=y*Mathf.PI/24;int v=y*49+x;vertices[v]=new Vector3(Mathf.Sin(lat)*Mathf.Cos(lon),Mathf.Cos(lat),Mathf.Sin(lat)*Mathf.Sin(lon));uvs[v]=new Vector2(x/48f,y/24f);}
  // Each quad is emitted as two triangles in each winding order, so the sphere shows from inside
  // and outside alike.
  for(int y=0;y<24;y++)for(int x=0;x<48;x++){int i=y*49+x,up=i+1,down=i+49,du=down+1;foreach(int q in new[]{i,down,up,up,down,du,up,down,i,du,down,up})triangles[t++]=q;}
  // On a unit sphere each vertex position is also its outward normal.
  mesh.vertices=vertices;mesh.uv=uvs;mesh.triangles=triangles;mesh.normals=vertices;mesh.RecalculateBounds();
  texture=new Texture2D(128,64,TextureFormat.RGBA32,false){name="IXREVIO original translucent greenhouse tint",wrapMode=TextureWrapMode.Repeat};
  var pixels=new Color[128*64];
  for(int y=0;y<64;y++)for(int x=0;x<128;x++){float u=x/128f,v=y/64f;
   float spots=Spot(u,v,.19f,.45f,.06f)+Spot(u,v,.73f,.62f,.04f);
   float seeds=Spot(u,v,.43f,.52f,.035f)+Spot(u,v,.88f,.39f,.025f);
   Color c=Color.Lerp(new Color(.24f,.68f,.32f),new Color(.88f,.76f,.22f),Mathf.Clamp01(spots*.7f));
   c=Color.Lerp(c,new Color(.75f,.28f,.18f),Mathf.Clamp01(seeds*.55f));
   c.a=.07f+Mathf.Clamp01(spots+seeds)*.03f;pixels[y*128+x]=c;}
  texture.SetPixels(pixels);texture.Apply();
  material=new Material(shader){name="IXREVIO very transparent green haze"};material.mainTexture=texture;
  // These properties and keywords switch the Standard shader to alpha blending with depth writes
  // off, drawn among transparent geometry.
  material.SetFloat("_Mode",2);material.SetOverrideTag("RenderType","Transparent");material.SetInt("_SrcBlend",5);material.SetInt("_DstBlend",10);material.SetInt("_ZWrite",0);
  material.DisableKeyword("_ALPHATEST_ON");material.DisableKeyword("_ALPHAPREMULTIPLY_ON");material.EnableKeyword("_ALPHABLEND_ON");
  material.SetColor("_Color",Color.white);material.SetFloat("_Metallic",0);material.SetFloat("_Glossiness",0);material.renderQueue=3000;
  root.AddComponent<MeshFilter>().sharedMesh=mesh;var r=root.AddComponent<MeshRenderer>();r.sharedMaterial=material;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;
  root.transform.localScale=Vector3.one*radius;return true;
 }
 /// <summary>
 /// Gaussian falloff around (x,y); the horizontal distance takes the shorter way round to match the
 /// texture's Repeat wrap, so a spot at u=0.95 also tints u=0.02 (distance 0.07, not 0.93).
 /// </summary>
 static float Spot(float u,float v,float x,float y,float width){float dx=Mathf.Min(Mathf.Abs(u-x),1-Mathf.Abs(u-x)),dy=v-y;return Mathf.Exp(-(dx*dx+dy*dy)/(width*width));}
 internal void Dispose(){if(root)UnityEngine.Object.Destroy(root);if(mesh)UnityEngine.Object.Destroy(mesh);if(material)UnityEngine.Object.Destroy(material);if(texture)UnityEngine.Object.Destroy(texture);root=null;mesh=null;material=null;texture=null;}
}
