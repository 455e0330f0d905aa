/*
 * Loads an enemy's manifest and binary skinned-mesh file into a cached EnemyModel, then builds
 * Transform rigs that all share its one Mesh and Materials. Load reads the manifest, calls Read
 * for the mesh, bones and clips, and then makes and recolours the materials. Build creates one
 * bone Transform per bone entry, skins the mesh onto them and attaches an EnemyAnimator. Each
 * LateUpdate, the animator writes sampled clip poses into those same bone Transforms, in
 * bone-index order. Bone indices in the vertex weights, the bind poses, the clip arrays and the
 * rig's bone array must all line up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoidGuns.Content
{
    // An enemy model with skeletal animation: a skinned mesh, its bones and its clips, read from the
    // enemy's folder and built into a skinned rig.
    internal sealed class EnemyModel
    {
        /// <summary>
        /// Manifest, Mesh and Materials are filled by Load and Read; Build and Bounds assume they
        /// are already set.
        /// </summary>
        public EnemyManifest Manifest;
        public Mesh Mesh;
        public Material[] Materials;

        /// <summary>
        /// These arrays hold one entry per bone, in file order; a Parents value below zero means
        /// the bone hangs from the rig root.
        /// </summary>
        public string[] BoneNames;
        public int[] Parents;
        public Vector3[] RestPositions;
        public Quaternion[] RestRotations;
        public Vector3[] RestScales;
        public readonly Dictionary<string, EnemyClip> Clips = new Dictionary<string, EnemyClip>();

        public Bounds Bounds
        {
            get
            {
                // Each get builds a new Bounds from the manifest's three-element boundsMin and
                // boundsMax arrays, not from the mesh's own recalculated bounds.
                var bounds = new Bounds();
                bounds.SetMinMax(new Vector3(Manifest.boundsMin[0], Manifest.boundsMin[1], Manifest.boundsMin[2]),
                    new Vector3(Manifest.boundsMax[0], Manifest.boundsMax[1], Manifest.boundsMax[2]));
                return bounds;
            }
        }

        /// <summary>
        /// Keyed by enemy id, so every later Load of the same id returns the same instance, and
        /// every rig built from it shares one Mesh and Materials array.
        /// </summary>
        private static readonly Dictionary<string, EnemyModel> Loaded = new Dictionary<string, EnemyModel>();

        public static EnemyModel Load(string id)
        {
            if (Loaded.TryGetValue(id, out var cached)) return cached;

            // The enemy's folder holds enemy.json, and the manifest names the mesh file inside
            // that folder.
            var dir = Path.Combine(Plugin.PluginDir, "Enemies", id);
            var model = new EnemyModel
            {
                Manifest = JsonConvert.DeserializeObject<EnemyManifest>(File.ReadAllText(Path.Combine(dir, "enemy.json")))
            };
            model.Read(Path.Combine(dir, model.Manifest.mesh));

            model.Materials = new Material[model.Manifest.materials.Count];
            for (var i = 0; i < model.Materials.Length; i++)
            {
                model.Materials[i] = GunModel.CreateMaterial(dir, "enemy_" + id, model.Manifest.materials[i]);
                Hollow(model.Materials[i], model.Manifest.materials[i]);
            }

            // The model is cached only after reading and material setup succeed, so a load that
            // throws is attempted again on the next call.
            Loaded[id] = model;
            Plugin.Log.LogInfo($"Loaded enemy model {id}: {model.Mesh.vertexCount} vertices, {model.BoneNames.Length} bones, " +
                               $"clips {string.Join(", ", model.Clips.Keys)}");
            return model;
        }

        // Enemies are solid-colour ships: the hull is a flat tint and every glowing part
        // shares one colour.
        private static void Hollow(Material material, GunMaterialDef def)
        {
            // Recolouring happens only when the HollowColors setting is on; otherwise materials
            // keep whatever CreateMaterial gave them.
            if (!Plugin.HollowColors.Value) return;
            if ((def.key?.EndsWith("_glow") ?? false))
            {
                var colour = Plugin.EnemyGlowColor.Value;
                material.SetColor("_BaseColor", colour);
                // Emission is the glow colour times at least 1, then times 1.5: intensity 0.5
                // gives 1.5 and intensity 4 gives 6.
                material.SetColor("_EmissiveColor", colour * Mathf.Max(1f, def.emissiveIntensity) * 1.5f);
            }
            else if (def.albedo == null && def.tint != null && def.tint.Length >= 3)
            {
                // Weighted brightness of an untextured tint; white (1,1,1) gives 1.0, so the hull
                // tint is scaled by 2.1, while black gives 0.5.
                var luma = 0.3f * def.tint[0] + 0.59f * def.tint[1] + 0.11f * def.tint[2];
                var hull = Plugin.EnemyHullTint.Value * (0.5f + 1.6f * luma);
                // Alpha is reset to 1 because the brightness scaling above also multiplies the
                // tint's alpha.
                hull.a = 1f;
                material.SetColor("_BaseColor", hull);
            }
            else
            {
                material.SetColor("_BaseColor", Plugin.EnemyHullTint.Value);
            }
        }

        /// <summary>
        /// Strings are a 32-bit byte length followed by that many UTF-8 bytes.
        /// </summary>
        private static string ReadString(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        private static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        /// <summary>
        /// Quaternion components are stored in x, y, z, w order.
        /// </summary>
        private static Quaternion ReadQuaternion(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        private void Read(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // The header is the four characters VENM followed by version 1; anything else
                // throws before any mesh data is read.
                if (new string(reader.ReadChars(4)) != "VENM" || reader.ReadInt32() != 1)
                    throw new InvalidDataException($"{path} is not a version 1 Void Guns enemy");

                var vertexCount = reader.ReadInt32();
                var positions = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uvs = new Vector2[vertexCount];
                var weights = new BoneWeight[vertexCount];
                // Each vertex record is position, normal, UV, four int bone indices, then four
                // float weights.
                for (var i = 0; i < vertexCount; i++)
                {
                    positions[i] = ReadVector(reader);
                    normals[i] = ReadVector(reader);
                    uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    var b0 = reader.ReadInt32(); var b1 = reader.ReadInt32();
                    var b2 = reader.ReadInt32(); var b3 = reader.ReadInt32();
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3,
                        weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(),
                        weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle()
                    };
                }

                Mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
                // 16-bit indices can only address vertices 0 to 65535, so larger meshes switch to
                // 32-bit indices before any triangles are set.
                Mesh.indexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                Mesh.vertices = positions;
                Mesh.normals = normals;
                Mesh.uv = uvs;
                Mesh.boneWeights = weights;

                var submeshes = reader.ReadInt32();
                Mesh.subMeshCount = submeshes;
                for (var sub = 0; sub < submeshes; sub++)
                {
                    var count = reader.ReadInt32();
                    var triangles = new int[count];
                    for (var i = 0; i < count; i++) triangles[i] = reader.ReadInt32();
                    // Passing false skips a bounds update for each submesh; bounds are
                    // recalculated once after all the data is in.
                    Mesh.SetTriangles(triangles, sub, false);
                }

                var boneCount = reader.ReadInt32();
                BoneNames = new string[boneCount];
                Parents = new int[boneCount];
                RestPositions = new Vector3[boneCount];
                RestRotations = new Quaternion[boneCount];
                RestScales = new Vector3[boneCount];
                var bindposes = new Matrix4x4[boneCount];
                for (var i = 0; i < boneCount; i++)
                {
                    BoneNames[i] = ReadString(reader);
                    Parents[i] = reader.ReadInt32();
                    RestPositions[i] = ReadVector(reader);
                    RestRotations[i] = ReadQuaternion(reader);
                    RestScales[i] = ReadVector(reader);
                    var matrix = new Matrix4x4();
                    for (var row = 0; row < 4; row++)
                        for (var col = 0; col < 4; col++)
                            matrix[row, col] = reader.ReadSingle();
                    bindposes[i] = matrix;
                }

                Mesh.bindposes = bindposes;
                Mesh.RecalculateBounds();
                // Tangents are computed from the normals and UVs already set, and this must happen
                // before the upload below.
                Mesh.RecalculateTangents();
                // Passing true frees the CPU copy, so the mesh can no longer be read or edited
                // from script after this call.
                Mesh.UploadMeshData(true);

                var clipCount = reader.ReadInt32();
                for (var c = 0; c < clipCount; c++)
                {
                    var clip = new EnemyClip { Name = ReadString(reader), Fps = reader.ReadSingle(), Frames = reader.ReadInt32() };
                    // Keys are frame-major: frame f of bone b sits at index f * boneCount + b, and
                    // each key stores position, rotation and scale together.
                    var count = clip.Frames * boneCount;
                    clip.Positions = new Vector3[count];
                    clip.Rotations = new Quaternion[count];
                    clip.Scales = new Vector3[count];
                    for (var i = 0; i < count; i++)
                    {
                        clip.Positions[i] = ReadVector(reader);
                        clip.Rotations[i] = ReadQuaternion(reader);
                        clip.Scales[i] = ReadVector(reader);
                    }
                    // Keyed by name, so a later clip with a duplicate name replaces an earlier
                    // one.
                    Clips[clip.Name] = clip;
                }
            }
        }

        // Rebuild the skeleton as a Transform hierarchy and skin the mesh onto it.
        public EnemyAnimator Build(Transform parent, int layer = 0)
        {
            var root = new GameObject("Model_" + Manifest.id) { layer = layer };
            root.transform.SetParent(parent, false);

            var bones = new Transform[BoneNames.Length];
            // All bone Transforms are created first, so a bone can be parented to one with a
            // higher index in the second pass.
            for (var i = 0; i < bones.Length; i++) bones[i] = new GameObject(BoneNames[i]).transform;
            for (var i = 0; i < bones.Length; i++)
            {
                // SetParent with false keeps the rest values as local values, and bones with a
                // negative parent attach to the model root.
                bones[i].SetParent(Parents[i] >= 0 ? bones[Parents[i]] : root.transform, false);
                bones[i].localPosition = RestPositions[i];
                bones[i].localRotation = RestRotations[i];
                bones[i].localScale = RestScales[i];
            }

            var body = new GameObject("Skin") { layer = layer };
            body.transform.SetParent(root.transform, false);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = Mesh;
            skin.sharedMaterials = Materials;
            // This array's order must match the bone indices in the weights and the bind poses
            // read by Read.
            skin.bones = bones;
            skin.rootBone = root.transform;
            // Keeps the skin updating when its bounds are off screen, so poses that move beyond
            // the mesh's rest bounds are not culled.
            skin.updateWhenOffscreen = true;

            var animator = root.AddComponent<EnemyAnimator>();
            animator.Init(this, bones);
            return animator;
        }
    }

    // Plays enemy clips on a rig, sampling straight into the bone transforms with a crossfade
    // from the previous clip.
    internal sealed class EnemyAnimator : MonoBehaviour
    {
        private EnemyModel model;
        private Transform[] bones;
        private EnemyClip current;
        private EnemyClip previous;
        /// <summary>
        /// time and previousTime advance together, so the outgoing clip keeps playing while it
        /// fades out.
        /// </summary>
        private float time;
        private float previousTime;
        private bool loop;
        private bool previousLoop;
        /// <summary>
        /// fade runs from 0 to 1 as the crossfade advances; 1 means only the current clip is shown.
        /// </summary>
        private float fade = 1f;
        private float fadeDuration = 0.15f;
        public float Speed = 1f;
        public System.Action AfterPose;   // runs after the bones are posed each LateUpdate

        public string Current => current?.Name;
        /// <summary>
        /// Looping clips never report finished; a one-shot clip is finished once its time reaches
        /// the clip's Length.
        /// </summary>
        public bool Finished => current != null && !loop && time >= current.Length;

        public void Init(EnemyModel enemyModel, Transform[] rigBones)
        {
            model = enemyModel;
            bones = rigBones;
        }

        public bool Has(string clip) => model.Clips.ContainsKey(clip);

        /// <summary>
        /// Maps overrideLock to restart and uses blend as the crossfade time when it is zero or
        /// more, otherwise fade.
        /// </summary>
        public void Play(string clip, bool loop, float fade = 0.15f, bool overrideLock = false, float blend = -1f) => Play(clip, loop, blend >= 0f ? blend : fade, overrideLock);

        public void Play(string clip, bool looping, float crossfade = 0.15f, bool restart = false)
        {
            if (!model.Clips.TryGetValue(clip, out var next)) return;
            // Asking again for the clip already playing does nothing unless restart is set; a
            // restart crossfades from that clip's old time back to 0.
            if (next == current && !restart) return;
            previous = current;
            previousTime = time;
            previousLoop = loop;
            current = next;
            loop = looping;
            time = 0f;
            // A crossfade only happens when a clip was already playing and the crossfade time is
            // positive; otherwise the new clip shows at full weight at once.
            fade = previous != null && crossfade > 0f ? 0f : 1f;
            fadeDuration = Mathf.Max(0.01f, crossfade);
        }

        // Pose the rig at an absolute time in a clip.
        public void PoseNow(string clip, float t)
        {
            // Samples without looping or crossfade and leaves the playing state alone, so the next
            // LateUpdate overwrites this pose if a clip is playing.
            if (!model.Clips.TryGetValue(clip, out var pose)) return;
            for (var bone = 0; bone < bones.Length; bone++)
            {
                Sample(pose, t, false, bone, out var pos, out var rot, out var scale);
                bones[bone].localPosition = pos;
                bones[bone].localRotation = rot;
                bones[bone].localScale = scale;
            }
        }

        private void LateUpdate()
        {
            if (current == null) return;
            var step = Time.deltaTime * Speed;
            time += step;
            previousTime += step;
            // The fade is measured in scaled time: with a 0.15 crossfade, Speed 1 and 0.05 s
            // frames, it rises by a third per frame and completes in three frames.
            fade = Mathf.Min(1f, fade + step / fadeDuration);

            for (var bone = 0; bone < bones.Length; bone++)
            {
                Sample(current, time, loop, bone, out var pos, out var rot, out var scale);
                if (fade < 1f && previous != null)
                {
                    Sample(previous, previousTime, previousLoop, bone, out var fromPos, out var fromRot, out var fromScale);
                    pos = Vector3.Lerp(fromPos, pos, fade);
                    // Rotations are slerped rather than lerped so the blended quaternion stays a
                    // valid rotation.
                    rot = Quaternion.Slerp(fromRot, rot, fade);
                    scale = Vector3.Lerp(fromScale, scale, fade);
                }
                bones[bone].localPosition = pos;
                bones[bone].localRotation = rot;
                bones[bone].localScale = scale;
            }
            // Invoked after every bone is posed, so a handler can adjust bones on top of the
            // animation.
            AfterPose?.Invoke();
        }

        private void Sample(EnemyClip clip, float t, bool looping, int bone, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            var boneCount = bones.Length;
            // Single-frame clips always sample frame 0, whatever the time.
            var frame = clip.Frames > 1 ? t * clip.Fps : 0f;
            float last = clip.Frames - 1;
            // Looping wraps at the last frame index, so the last key is treated as matching the
            // first. With 11 frames at 10 fps and t = 1.25, frame 12.5 wraps to 2.5; without
            // looping it clamps to 10.
            if (looping && last > 0f) frame %= last;
            else frame = Mathf.Min(frame, last);
            var a = Mathf.FloorToInt(frame);
            // At the clamped end, b equals a and the blend is 0, so the last key is returned
            // unchanged.
            var b = Mathf.Min(a + 1, clip.Frames - 1);
            var blend = frame - a;
            var i = a * boneCount + bone;
            var j = b * boneCount + bone;
            position = Vector3.Lerp(clip.Positions[i], clip.Positions[j], blend);
            rotation = Quaternion.Slerp(clip.Rotations[i], clip.Rotations[j], blend);
            scale = Vector3.Lerp(clip.Scales[i], clip.Scales[j], blend);
        }
    }
}
