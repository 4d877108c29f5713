using UnityEngine;
namespace MelsaNex;
internal sealed class WardSunlight
{
 GameObject? root;Light? light;
 internal void Sync(IxrevioWard? ward)
 {
  // Any failed condition only hides the light; it is kept so a later Sync can show it again.
  if(!BoundaryVisuals.Shows(ward)){if(root)root!.SetActive(false);return;}
  if(!root){root=new GameObject("IXREVIO greenhouse sunlight (local visual only)");light=root.AddComponent<Light>();light.type=LightType.Point;light.color=new Color(1f,.88f,.66f);light.intensity=1.2f;}
  // The warm light reaches as far as the ward does.
  root!.transform.position=ward.transform.position;light!.range=ward.Area.m_radius;root.SetActive(true);
 }
 /// <summary>
 /// Fields are nulled so a later Sync builds the light anew.
 /// </summary>
 internal void Dispose(){if(root)UnityEngine.Object.Destroy(root);root=null;light=null;}
}
