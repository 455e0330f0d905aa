using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoidGuns.Content
{
    /// <summary>
    /// A gun's look, read from its folder: Guns/&lt;id&gt;/gun.json names the mesh file, the
    /// materials, the muzzle and an optional icon picture.
    /// </summary>
    internal sealed class GunModel
    {
        // The shape of gun.json.
        private sealed class Manifest { public string mesh, icon; public float[] muzzle; public List<GunMaterialDef> materials; }

        public Mesh Mesh;
        public Material[] Materials;
        public Vector3 Muzzle;
        public Sprite Icon;
        public Bounds Bounds => Mesh.bounds;

        /// <summary>Reads Guns/&lt;id&gt;/gun.json and what it names; a missing file throws.</summary>
        public static GunModel Load(string id)
        {
            string dir = Path.Combine(Plugin.PluginDir, "Guns", id);
            var manifest = JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(Path.Combine(dir, "gun.json")));
            var model = new GunModel
            {
                Mesh = GunMeshFile.Read(Path.Combine(dir, manifest.mesh)),
                Muzzle = WardenModel.V(manifest.muzzle),
                Materials = new Material[manifest.materials?.Count ?? 0],
            };
            for (int i = 0; i < model.Materials.Length; i++)
                model.Materials[i] = CreateMaterial(dir, "gun_" + id, manifest.materials[i]);
            if (!string.IsNullOrEmpty(manifest.icon))
            {
                Texture2D icon = LoadTexture(Path.Combine(dir, manifest.icon));
                if (icon != null) model.Icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f));
            }
            return model;
        }

        /// <summary>
        /// A lit material from its definition: the albedo picture (or white), tinted, glowing at
        /// the tint times the emissive intensity.
        /// </summary>
        public static Material CreateMaterial(string dir, string prefix, GunMaterialDef def)
        {
            var material = new Material(Shader.Find("HDRP/Lit")) { name = prefix + "_" + def.key, hideFlags = HideFlags.DontUnloadUnusedAsset };
            var tint = def.tint != null && def.tint.Length >= 3
                ? new Color(def.tint[0], def.tint[1], def.tint[2], def.tint.Length > 3 ? def.tint[3] : 1f) : Color.white;
            material.SetColor("_BaseColor", tint);
            if (def.albedo != null)
            {
                Texture2D albedo = LoadTexture(Path.Combine(dir, def.albedo));
                if (albedo != null) material.SetTexture("_BaseColorMap", albedo);
            }
            if (def.emissiveIntensity > 0f)
            {
                material.EnableKeyword("_EMISSIVE_COLOR_MAP");
                material.SetColor("_EmissiveColor", tint * def.emissiveIntensity);
            }
            return material;
        }

        private static Texture2D LoadTexture(string path)
        {
            if (!File.Exists(path)) return null;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(path) };
            return ImageConversion.LoadImage(texture, File.ReadAllBytes(path)) ? texture : null;
        }
    }

    /// <summary>One material of a gun or enemy model, as its JSON gives it.</summary>
    internal sealed class GunMaterialDef
    {
        public string key;
        /// <summary>A picture file in the model's folder, or null for a plain tint.</summary>
        public string albedo;
        public float[] tint;
        public float emissiveIntensity;
    }

    /// <summary>
    /// A static mesh file: the magic "VGMS", int32 version 1, the vertex count, each vertex's
    /// position, normal and uv, then the submesh count and each submesh's triangle indices.
    /// </summary>
    internal static class GunMeshFile
    {
        public static Mesh Read(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "VGMS" || reader.ReadInt32() != 1)
                    throw new InvalidDataException($"{path} is not a version 1 Void Guns mesh");
                int vertexCount = reader.ReadInt32();
                var positions = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uvs = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }
                var mesh = new Mesh
                {
                    name = Path.GetFileNameWithoutExtension(path),
                    indexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                    vertices = positions,
                    normals = normals,
                    uv = uvs,
                };
                int submeshes = reader.ReadInt32();
                mesh.subMeshCount = submeshes;
                for (int sub = 0; sub < submeshes; sub++)
                {
                    var triangles = new int[reader.ReadInt32()];
                    for (int i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadInt32();
                    mesh.SetTriangles(triangles, sub, false);
                }
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
