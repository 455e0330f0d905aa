using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace VoidGuns.Content
{
    // An enemy: a body the shots land on, a health bar floating over it, and the hooks the kinds
    // override. The host decides what it does; everywhere else it is drawn from the positions the
    // host sent, interpolated.
    internal abstract class Enemy : MonoBehaviour
    {
        /// <summary>
        /// Registry of live enemies by id. Create overwrites any entry with the same id, and
        /// OnDestroy removes an entry only if it still points at that instance.
        /// </summary>
        public static readonly Dictionary<int, Enemy> All = new Dictionary<int, Enemy>();

        public int Id;
        public EnemyKind Kind;
        public float Health;
        public float MaxHealth;
        public int AnchorId;
        public int EncounterId;
        public bool Eva;
        public float LastNearPlayer;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation = Quaternion.identity;
        public Vector3 Home;              // where it was made
        public float RetargetAt;
        public float LocalHitAt = -1f;    // when this machine last hit it

        private readonly List<Snapshot> snapshots = new List<Snapshot>();
        private struct Snapshot { public float Time; public Vector3 Position; public Quaternion Rotation; }
        private Transform bar, barFill;
        protected float FlashUntil;
        private bool placed;
        private const float InterpDelay = 0.15f;

        protected abstract void Build();

        public virtual float ShipHitboxScale => 1f;

        // Remote copies keep the positions they were last told and move along them, a little delayed.
        public void AddSnapshot(Vector3 localPosition, Quaternion localRotation)
        {
            float now = Time.unscaledTime;
            // 64 is 8 units squared: a move of more than 8 units between two updates is treated as
            // a jump.
            if (snapshots.Count > 0 && (snapshots[snapshots.Count - 1].Position - localPosition).sqrMagnitude > 64f)
            {
                snapshots.Clear();   // jumped a long way; do not string a line across it
            }
            snapshots.Add(new Snapshot { Time = now, Position = localPosition, Rotation = localRotation });
            // Drops the oldest snapshot while the next one is over 1.15 s old (delay plus one
            // second). At least two are always kept, so there is still a pair to interpolate
            // between.
            while (snapshots.Count > 2 && snapshots[1].Time < now - InterpDelay - 1f)
            {
                snapshots.RemoveAt(0);
            }
        }

        // Where to be, in the anchor's terms: between the two snapshots around a moment ago, or the
        // only one there is. Returns false until there is anything to use.
        private bool Interpolated(out Vector3 position, out Quaternion rotation)
        {
            position = LocalPosition;
            rotation = LocalRotation;
            if (snapshots.Count == 0)
            {
                return false;
            }
            float at = Time.unscaledTime - InterpDelay;
            // Before the first snapshot, or with only one, the copy holds at the first snapshot.
            if (at <= snapshots[0].Time || snapshots.Count == 1)
            {
                position = snapshots[0].Position;
                rotation = snapshots[0].Rotation;
                return true;
            }
            // Past the last snapshot: run on along its velocity for a short while.
            for (int i = 0; i < snapshots.Count - 1; i++)
            {
                Snapshot a = snapshots[i], b = snapshots[i + 1];
                if (at <= b.Time)
                {
                    float k = Mathf.InverseLerp(a.Time, b.Time, at);
                    position = Vector3.Lerp(a.Position, b.Position, k);
                    rotation = Quaternion.Slerp(a.Rotation, b.Rotation, k);
                    return true;
                }
            }
            // Extrapolation uses the last two snapshots. The span is floored at 0.01 s so the
            // division stays finite, and the run-on is capped at 0.1 s. Example: a 1-unit move
            // over 0.1 s gives 10 units/s, so the copy goes at most 1 unit past the last position.
            Snapshot last = snapshots[snapshots.Count - 1], previous = snapshots[snapshots.Count - 2];
            float span = Mathf.Max(0.01f, last.Time - previous.Time);
            float forward = Mathf.Min(at - last.Time, 0.1f);
            position = last.Position + (last.Position - previous.Position) / span * forward;
            rotation = last.Rotation;
            return true;
        }

        // Where its bar floats, and how big.
        protected virtual float BarHeight => 1.2f;
        protected virtual float BarScale => 1f;
        protected virtual Vector3 BarUp => Vector3.up;

        // ---- hooks ---------------------------------------------------------

        // Host only: move, choose, fire.
        public virtual void HostThink(float dt) {}

        public virtual int AnimIndex => -1;
        public virtual void ApplyAnim(int index) {}

        public virtual void OnFire(Vector3 aim) {}

        protected virtual void OnFlash(bool on) {}

        // What a hit on a given point is worth against it: 1 is all of it, 0 bounces off.
        public virtual float DamageScale(Vector3 point)
        {
            return 1f;
        }

        public virtual void OnBeam(Vector3 fromLocal, Vector3 toLocal) {}

        public virtual void OnSpecial(int code, Vector3 local) {}

        public virtual void HostOnDamaged() {}

        // ---- common machinery ----------------------------------------------

        public Vector3 ToWorld(Vector3 local) { return Anchors.ToWorld(AnchorId, local); }
        public Vector3 ToLocal(Vector3 world) { return Anchors.ToLocal(AnchorId, world); }
        public Quaternion ToWorld(Quaternion local) { return Anchors.ToWorld(AnchorId, local); }
        public Quaternion ToLocal(Quaternion world) { return Anchors.ToLocal(AnchorId, world); }

        public Vector3 WorldPosition => transform.position;

        public static Enemy Create(int id, EnemyKind kind, int anchorId, Vector3 localPosition,
            Quaternion localRotation, float health, float maxHealth)
        {
            GameObject go = new GameObject("VoidGuns_" + kind + "_" + id) { layer = 0 };
            Enemy enemy;
            switch (kind)
            {
                case EnemyKind.Warden: enemy = go.AddComponent<WardenEnemy>(); break;
                case EnemyKind.Turret: enemy = go.AddComponent<TurretEnemy>(); break;
                case EnemyKind.Trooper: enemy = go.AddComponent<TrooperEnemy>(); break;
                case EnemyKind.Titan: enemy = go.AddComponent<TitanEnemy>(); break;
                case EnemyKind.QuadShell: enemy = go.AddComponent<QuadShellEnemy>(); break;
                case EnemyKind.EyeDrone: enemy = go.AddComponent<EyeDroneEnemy>(); break;
                default: enemy = go.AddComponent<SentryEnemy>(); break;
            }
            enemy.Id = id;
            enemy.Kind = kind;
            enemy.AnchorId = anchorId;
            enemy.Health = health;
            enemy.MaxHealth = maxHealth;
            enemy.LocalPosition = localPosition;
            enemy.LocalRotation = localRotation;
            enemy.Home = localPosition;
            // Order matters: the body must exist before EnemyShipHits.Add and before the bar is
            // built, and placed is set only after the first real placement.
            enemy.Build();
            EnemyShipHits.Add(enemy);
            enemy.BuildBar();
            go.transform.SetPositionAndRotation(enemy.ToWorld(localPosition), enemy.ToWorld(localRotation));
            enemy.placed = true;
            // Any existing enemy with this id is replaced in the registry. Its GameObject is not
            // destroyed here.
            All[id] = enemy;
            return enemy;
        }

        // One piece of the body, without a collider, for a kind's Build to string together.
        protected static Transform Part(PrimitiveType type, Transform parent, Vector3 position, Vector3 scale, Material material)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            // Destroy takes effect at the end of the frame, so the collider is still there for the
            // rest of this frame.
            Destroy(g.GetComponent<Collider>());
            g.layer = 0;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = position;
            g.transform.localScale = scale;
            g.GetComponent<MeshRenderer>().sharedMaterial = material;
            return g.transform;
        }

        // An unlit surface that glows in its own colour.
        protected static Material Unlit(string name, Color color, float glow)
        {
            Material m = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidGuns_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.SetColor("_UnlitColor", color);
            m.SetColor("_EmissiveColor", color * glow);
            return m;
        }

        // ---- health bar ----------------------------------------------------

        private static Material barBack, barFront;

        private void BuildBar()
        {
            if (barBack == null)
            {
                barBack = Unlit("EnemyBarBack", new Color(0.05f, 0.05f, 0.05f), 2f);
                barFront = Unlit("EnemyBarFill", new Color(0.9f, 0.15f, 0.1f), 2f);
            }
            bar = new GameObject("HealthBar").transform;
            bar.SetParent(transform, false);
            bar.localScale = Vector3.one * BarScale;
            Part(PrimitiveType.Quad, bar, Vector3.zero, new Vector3(0.82f, 0.09f, 1f), barBack);
            barFill = new GameObject("Fill").transform;
            barFill.SetParent(bar, false);
            Part(PrimitiveType.Quad, barFill, new Vector3(0.5f, 0f, 0f), Vector3.one, barFront);
            UpdateBar();
        }

        private void UpdateBar()
        {
            // With a MaxHealth of zero or less the bar shows empty instead of dividing by zero.
            float f = MaxHealth > 0f ? Mathf.Clamp01(Health / MaxHealth) : 0f;
            // The fill pivot sits at the left edge (-0.41, half of 0.82), and its quad is offset
            // by +0.5, so scaling grows it rightward. Half health gives a width of 0.41. The small
            // negative z keeps the fill in front of the back quad.
            barFill.localPosition = new Vector3(-0.41f, 0f, -0.005f);
            barFill.localScale = new Vector3(0.82f * f, 0.09f, 1f);
        }

        // Where it is, smoothed, then the bar up over its head and turned to the watcher.
        protected virtual void LateUpdate()
        {
            // The host, or a game played offline, runs the enemy's logic itself. Everyone else
            // only follows snapshots.
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                Vector3 before = LocalPosition;
                HostThink(Time.deltaTime);
                // Containment: an enemy whose move carried it outside the ship goes back to where it was.
                if (Containment.Blocks(ToWorld(before), ToWorld(LocalPosition)))
                {
                    LocalPosition = before;
                }
                transform.SetPositionAndRotation(ToWorld(LocalPosition), ToWorld(LocalRotation));
            }
            else
            {
                Vector3 position;
                Quaternion rotation;
                // Until a snapshot arrives, a remote copy stays at the position it was created
                // with.
                if (placed && Interpolated(out position, out rotation))
                {
                    transform.SetPositionAndRotation(ToWorld(position), ToWorld(rotation));
                }
                else
                {
                    transform.SetPositionAndRotation(ToWorld(LocalPosition), ToWorld(LocalRotation));
                }
            }
            bar.position = transform.position + BarUp * BarHeight;
            Camera cam = Camera.main;
            if (cam != null)
            {
                // The rotation points from the camera through the bar, so its face is turned to
                // the watcher.
                bar.rotation = Quaternion.LookRotation(bar.position - cam.transform.position);
            }
            // A FlashUntil of zero means no flash is pending, so OnFlash(false) runs once per
            // flash.
            if (FlashUntil > 0f && Time.time >= FlashUntil)
            {
                FlashUntil = 0f;
                OnFlash(false);
            }
        }

        // A shot landing. Returns a line for the chat.
        public string Hit(float damage)
        {
            LocalHitAt = Time.time;   // wanted as soon as it lands, not when the host gets round to telling
            Flash();
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                Enemies.HostDamage(Id, damage);
            }
            else
            {
                // A remote hit only asks the host for damage. Health changes when the host sends
                // it back through SetHealth.
                EnemyMessage.ToHost(EnemyMessage.Op.Damage, Id, default(EnemyKind), Vector3.zero, default(Quaternion), damage, 0);
            }
            // The chat line reports the damage that was asked for, not what the host ends up
            // applying.
            return string.Format("{0:0.#} damage to {1} {2}", damage, Enemies.NameOf(Kind), Id);
        }

        public void Flash()
        {
            OnFlash(true);
            FlashUntil = Time.time + 0.08f;
        }

        // The host's count coming down. Flashes when it drops.
        public void SetHealth(float health, float maxHealth)
        {
            // The 0.01 tolerance keeps rounding noise and unchanged health from flashing. Rises
            // never flash.
            if (health < Health - 0.01f)
            {
                Flash();
            }
            Health = health;
            MaxHealth = maxHealth;
            UpdateBar();
        }

        public virtual void Die()
        {
            ShotEffects.Burst(transform.position, Enemies.DeathColor);
            Destroy(gameObject);
        }

        protected virtual void OnDestroy()
        {
            if (All.TryGetValue(Id, out Enemy e) && e == this)
            {
                All.Remove(Id);
            }
        }
    }
}
