using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// What one of the enemy models ships with: its mesh, materials, clips and bounds.
    /// </summary>
    internal sealed class EnemyManifest
    {
        /// <summary>
        /// Field names are the JSON keys as they stand; renaming one stops it from being read.
        /// </summary>
        public string id;
        public string name;
        public string mesh;
        public List<GunMaterialDef> materials;
        /// <summary>Animation clip names.</summary>
        public List<string> clips;
        /// <summary>The model's bounds.</summary>
        public float[] boundsMin, boundsMax;
    }
}
