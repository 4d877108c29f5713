// Stand-in for the gourd plug-in (GUID teldalio.pumpkin), which cannot be had here: only the members that
// the greenhouse finds by name.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SmeagsPumpkin
{
    public class GourdVine : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake() { }

        /// <summary>A vine has room to grow a stage while no roof stands within 8 m straight above it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasRoom(int stage) => !Physics.Raycast(transform.position + Vector3.up * .5f, Vector3.up, 8, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    }
}
