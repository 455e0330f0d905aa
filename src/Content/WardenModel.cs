/*
 * Loads the Warden's part meshes and leg layout from the folder in Dir and caches the result. Get
 * reads warden.json with Newtonsoft.Json and reads each part's mesh with GunMeshFile.Read, keyed
 * by part name. It caches the model only when it has exactly four legs; any exception marks the
 * load as failed, and Get then keeps returning null.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace VoidGuns.Content
{
    // The Warden's model, read at runtime from Dir (warden.json and a mesh file per part), one
    // mesh per part. A model that fails to load is not tried again.
    internal sealed class WardenModel
    {
        // The shape of warden.json.
        internal sealed class PartDef { public string name, mesh; public float[] pivot; public List<string> materials; }
        internal sealed class LegDef { public float[] hip, knee, ankle, contact; public float upper, lower; public List<string> parts; }
        private sealed class Manifest { public float height; public float[] eye; public List<PartDef> parts; public List<LegDef> legs; }

        public static string Dir;

        private static WardenModel loaded;
        private static bool failed;

        public readonly Dictionary<string, PartDef> Parts = new Dictionary<string, PartDef>();
        public readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        public float Height;
        public Vector3 Eye;
        public List<LegDef> Legs;

        /// <summary>
        /// A missing or short array gives zero, so an absent pivot or eye does not throw.
        /// </summary>
        public static Vector3 V(float[] a) { return a == null || a.Length < 3 ? Vector3.zero : new Vector3(a[0], a[1], a[2]); }

        public static WardenModel Get()
        {
            if (loaded != null || failed)
            {
                return loaded;
            }
            try
            {
                // An unset Dir counts as a failure too, so Dir has to be set before the first Get.
                if (string.IsNullOrEmpty(Dir) || !File.Exists(Path.Combine(Dir, "warden.json")))
                {
                    throw new FileNotFoundException("warden.json not found (Void Breach hands its Warden folder over)", Dir);
                }
                Manifest man = Newtonsoft.Json.JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(Path.Combine(Dir, "warden.json")));
                WardenModel model = new WardenModel { Height = man.height, Eye = V(man.eye), Legs = man.legs };
                // A repeated part name overwrites the earlier entry; a missing parts list throws
                // and ends up in the catch.
                foreach (PartDef def in man.parts)
                {
                    model.Parts[def.name] = def;
                    model.Meshes[def.name] = GunMeshFile.Read(Path.Combine(Dir, def.mesh));
                }
                // This is checked only after every mesh has been read, so a bad leg count still
                // costs all the mesh reads.
                if (model.Legs == null || model.Legs.Count != 4)
                {
                    throw new InvalidDataException("warden.json: expected 4 legs");
                }
                loaded = model;
                Plugin.Log.LogInfo($"Warden model: {model.Parts.Count} parts, {model.Height:0.0} m tall, from {Dir}");
            }
            catch (System.Exception e)
            {
                failed = true;
                Plugin.Log.LogError("Warden model couldn't be loaded: " + e.Message);
            }
            return loaded;
        }
    }
}
