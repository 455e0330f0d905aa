using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// An enemy's animation clip: sampled positions, rotations and scales at a frame rate.
    /// </summary>
    internal sealed class EnemyClip
    {
        public string Name;
        public float Fps;
        public Vector3[] Positions;
        public Quaternion[] Rotations;
        public Vector3[] Scales;
        public int Frames;

        /// <summary>
        /// 31 frames at 30 fps last 1 s; a clip of one frame or none lasts 0.
        /// </summary>
        public float Length => Frames <= 1 ? 0 : (Frames - 1) / Fps;
    }
}
