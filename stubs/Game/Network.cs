/*
 * Spawns a space object by resolving its asset id to a resource path and cloning the loaded
 * template, then stamping the id and ensuring a PhotonView. Destroying one marks it, frees it from
 * any carrier, then destroys it.
 */
using System.Linq;
using CG.Objects;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

// Stand-in for the game's network factory: spawns registered space objects from their templates
// (found through the asset's resource path) and destroys them.
namespace CG.Network
{
    public static class ObjectFactory
    {
        /// <summary>The template of a registered asset.</summary>
        public static GameObject Template(GUIDUnion guid)
        {
            if (!ResourcePaths.Instance.Paths.TryGetValue(guid, out string path)) return null;
            Object found = Resources.Load(path, typeof(GameObject));
            return found as GameObject ?? (found as Component)?.gameObject;
        }

        public static AbstractCloneStarObject InstantiateSpaceObjectByGUID(GUIDUnion guid, Vector3 position, Quaternion rotation, object data = null)
        {
            GameObject template = Template(guid);
            if (template == null) return null;
            GameObject go = Object.Instantiate(template, position, rotation);
            go.name = template.name;
            var obj = go.GetComponent<AbstractCloneStarObject>();
            if (obj != null) obj.ContainerGuid = guid;
            if (go.GetComponent<PhotonView>() == null) go.AddComponent<PhotonView>();
            go.SetActive(true);
            return obj;
        }

        public static T InstantiateSpaceObjectByGUID<T>(GUIDUnion guid, Vector3 position, Quaternion rotation, object data = null) where T : AbstractCloneStarObject
            => InstantiateSpaceObjectByGUID(guid, position, rotation, data) as T;

        public static void DestroyCloneStarObject(CG.Space.OrbitObject obj)
        {
            if (obj == null) return;
            if (obj is AbstractCloneStarObject clone) clone.DestroyRequested = true;
            if (obj is CarryableObject c && c.Carrier != null)
            {
                if (c.Carrier is CG.Game.Player.Player p) p.Carrier.TryReleaseCarryable();
                else if (c.Carrier is CarryablesSocket s) s.TryReleaseCarryable();
            }
            Object.Destroy(obj.gameObject);
        }
    }
}
