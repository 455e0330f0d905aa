/*
 * Gives the engine's camera, animator, particle, joint and capture types only the state their
 * callers read, plus a small PNG codec. Camera's two projection methods share one pinhole model,
 * built from the vertical field of view and the screen height. The particle system's main module
 * is a struct that writes through to its owning system, so setting scalingMode on a copy still
 * changes the system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

// Stand-in for the remaining Unity engine types the callers use: the camera, the animator with its
// humanoid bones, particle systems, joints, image encoding (PNG, for real) and screen capture
// (the stand-in renders nothing, so a capture is a blank image of the screen's size).
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest,
    }

    public class Avatar : Object { }

    /// <summary>Animates a rig; a humanoid one maps its bones by name.</summary>
    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        /// <summary>
        /// Any assigned avatar counts as humanoid here, and a bone is found by a child transform
        /// named exactly like the enum value; Unity reads the humanoid bone mapping stored in the
        /// avatar and reports isHuman false for a generic rig.
        /// </summary>
        public bool isHuman => avatar != null;

        /// <summary>The bone's transform, found by the bone's name below the animator.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string bone = humanBoneId.ToString();
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone);
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.05f;
        public float farClipPlane { get; set; } = 5000f;

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));

        /// <summary>Where a world point falls on the screen (pixels from the bottom left; z is the depth).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float f = 0.5f * Screen.height / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1E-06f) local.z = 1E-06f;
            return new Vector3(Screen.width * 0.5f + local.x / local.z * f, Screen.height * 0.5f + local.y / local.z * f, local.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float f = 0.5f * Screen.height / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = new Vector3(pos.x - Screen.width * 0.5f, pos.y - Screen.height * 0.5f, f);
            return new Ray(transform.position, transform.TransformDirection(dir));
        }
    }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem system;
            public ParticleSystemScalingMode scalingMode { get => system.scaling; set => system.scaling = value; }
        }

        internal ParticleSystemScalingMode scaling;
        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule { system = this };
        /// <summary>
        /// Play and Stop only flip isPlaying here and ignore their arguments; Unity also emits,
        /// stops or clears particles and, with withChildren, acts on child systems too.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }

    public class Joint : Component { }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.Load(data);
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height) { name = "Screenshot" };
    }

    /// <summary>PNG files: 8-bit RGBA written, 8-bit grey, RGB and RGBA read.</summary>
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] Encode(int width, int height, Color[] pixels)
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var zipped = new MemoryStream();
            using (var z = new ZLibStream(zipped, CompressionLevel.Fastest, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            png.Write(Signature);
            var header = new MemoryStream();
            WriteInt(header, width); WriteInt(header, height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 });
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", zipped.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        public static bool TryDecode(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data == null || data.Length < 8 || !data.Take(8).SequenceEqual(Signature)) return false;
            int pos = 8, depth = 0, type = 0;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = ReadInt(data, pos);
                string name = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                if (name == "IHDR") { width = ReadInt(data, pos + 8); height = ReadInt(data, pos + 12); depth = data[pos + 16]; type = data[pos + 17]; }
                else if (name == "IDAT") idat.Write(data, pos + 8, len);
                else if (name == "IEND") break;
                pos += 12 + len;
            }
            int channels = type == 6 ? 4 : type == 2 ? 3 : type == 0 ? 1 : 0;
            if (depth != 8 || channels == 0 || width <= 0 || height <= 0) return false;
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] bytes = raw.ToArray();
            int stride = width * channels;
            var prev = new byte[stride];
            pixels = new Color[width * height];
            for (int row = 0; row < height; row++)
            {
                int at = row * (stride + 1);
                if (at + stride >= bytes.Length + 1 && at + stride > bytes.Length) return false;
                int filter = bytes[at];
                var line = new byte[stride];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? line[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int predictor = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                    line[i] = (byte)(bytes[at + 1 + i] + predictor);
                }
                for (int x = 0; x < width; x++)
                {
                    int i = x * channels;
                    byte r = line[i], g = channels >= 3 ? line[i + 1] : r, bl = channels >= 3 ? line[i + 2] : r, al = channels == 4 ? line[i + 3] : (byte)255;
                    pixels[(height - 1 - row) * width + x] = new Color32(r, g, bl, al);
                }
                prev = line;
            }
            return true;
        }

        private static void Chunk(Stream s, string name, byte[] body)
        {
            WriteInt(s, body.Length);
            byte[] typed = System.Text.Encoding.ASCII.GetBytes(name).Concat(body).ToArray();
            s.Write(typed);
            WriteInt(s, (int)Crc(typed));
        }

        private static uint Crc(byte[] bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFF;
        }

        private static void WriteInt(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        private static int ReadInt(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }
}
