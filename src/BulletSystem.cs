using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Every shot in the arena, flown the same way on every machine: straight at a fixed speed,
    /// bouncing off the arena's edges, gone after a few seconds or at the first tank it reaches.
    /// Only the machine with authority over the tank that was reached reports the hit; the server
    /// decides the kill.
    /// </summary>
    public sealed class BulletSystem : MonoBehaviour
    {
        public const float Speed = 12f;
        public const float Lifetime = 3f;
        public const float HitRadius = 1.2f;
        /// <summary>A shot can't hit its own tank this soon after leaving the muzzle.</summary>
        public const float SelfSafeSeconds = 0.3f;
        const float Size = 0.35f;

        sealed class Bullet
        {
            public int Shooter;
            public ushort Id;
            public Vector3 Position;
            public Vector3 Direction;
            public float Age;
            public GameObject View;
        }

        public static BulletSystem Instance { get; private set; }

        readonly List<Bullet> m_Live = new List<Bullet>();

        internal static BulletSystem Ensure()
        {
            if (Instance == null)
            {
                var go = new GameObject("Bullets");
                DontDestroyOnLoad(go);
                Instance = go.AddComponent<BulletSystem>();
            }
            return Instance;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void Clear()
        {
            foreach (var b in m_Live) if (b.View != null) Destroy(b.View);
            m_Live.Clear();
        }

        internal int CountOf(int shooterId)
        {
            int n = 0;
            foreach (var b in m_Live) if (b.Shooter == shooterId) n++;
            return n;
        }

        /// <summary>Starts a shot; one already flying with the same shooter and id is kept instead.</summary>
        internal void Spawn(in FireEvent f)
        {
            foreach (var b in m_Live) if (b.Shooter == f.ShooterId && b.Id == f.ShotId) return;
            var bullet = new Bullet
            {
                Shooter = f.ShooterId,
                Id = f.ShotId,
                Position = f.Origin,
                Direction = Quaternion.Euler(0f, f.Yaw, 0f) * Vector3.forward,
            };
            CrewBobble.OnShot(f.Origin, bullet.Direction);
            Sfx.Play(SfxId.Fire, f.Origin);
            // A shot that left a while ago (network delay) is flown forward by that age.
            float age = Mathf.Clamp(f.Age, 0f, Lifetime);
            for (float left = age; left > 0f; left -= 0.1f) Move(bullet, Mathf.Min(left, 0.1f), false);
            bullet.Age = age;
            if (bullet.Age >= Lifetime) return;

            bullet.View = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bullet.View.name = "Shot " + f.ShooterId + "/" + f.ShotId;
            var col = bullet.View.GetComponent<Collider>();
            if (col != null) DestroyImmediate(col);
            bullet.View.transform.SetParent(transform, false);
            bullet.View.transform.localScale = Vector3.one * Size;
            bullet.View.transform.position = bullet.Position;
            var r = bullet.View.GetComponent<Renderer>();
            if (r != null)
            {
                var block = new MaterialPropertyBlock();
                block.SetColor("_Color", MatchClient.ColorOf(f.ShooterId));
                r.SetPropertyBlock(block);
            }
            m_Live.Add(bullet);
        }

        internal bool Remove(int shooterId, ushort shotId)
        {
            for (int i = 0; i < m_Live.Count; i++)
            {
                if (m_Live[i].Shooter != shooterId || m_Live[i].Id != shotId) continue;
                RemoveAt(i);
                return true;
            }
            return false;
        }

        void RemoveAt(int i)
        {
            if (m_Live[i].View != null) Destroy(m_Live[i].View);
            m_Live.RemoveAt(i);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            for (int i = m_Live.Count - 1; i >= 0; i--)
            {
                var b = m_Live[i];
                b.Age += dt;
                if (b.Age >= Lifetime) { RemoveAt(i); continue; }
                Move(b, dt, true);
                if (b.View != null) b.View.transform.position = b.Position;

                TankActor victim = FirstTankAt(b);
                if (victim == null) continue;
                RemoveAt(i);
                // Protection swallows the shot; otherwise the victim's own machine reports it.
                if (victim.HasAuthority && !victim.IsProtected)
                {
                    MatchClient.SendHit(new HitReport
                    {
                        VictimId = victim.ActorId,
                        ShooterId = b.Shooter,
                        ShotId = b.Id,
                        Position = b.Position,
                    });
                }
            }
        }

        static TankActor FirstTankAt(Bullet b)
        {
            var all = ActorRegistry.All;
            for (int i = 0; i < all.Count; i++)
            {
                var tank = all[i];
                if (tank == null || !tank.IsBound || !tank.IsAlive || tank.Kind == TankKind.MenuBot) continue;
                if (tank.ActorId == b.Shooter && b.Age < SelfSafeSeconds) continue;
                Vector3 d = tank.transform.position - b.Position;
                d.y = 0f;
                if (d.sqrMagnitude <= HitRadius * HitRadius) return tank;
            }
            return null;
        }

        /// <summary>Moves a shot, folding it back into the arena at each edge it crosses.</summary>
        static void Move(Bullet b, float dt, bool sound)
        {
            Vector3 p = b.Position + b.Direction * (Speed * dt);
            Vector3 d = b.Direction;
            Rect area = SceneRefs.PlayArea;
            bool bounced = false;
            if (area.width > 0f && area.height > 0f)
            {
                // Rect.y holds world Z. A reflection keeps the distance travelled past the edge.
                if (p.x < area.xMin) { p.x = 2f * area.xMin - p.x; d.x = -d.x; bounced = true; }
                else if (p.x > area.xMax) { p.x = 2f * area.xMax - p.x; d.x = -d.x; bounced = true; }
                if (p.z < area.yMin) { p.z = 2f * area.yMin - p.z; d.z = -d.z; bounced = true; }
                else if (p.z > area.yMax) { p.z = 2f * area.yMax - p.z; d.z = -d.z; bounced = true; }
            }
            b.Position = p;
            b.Direction = d;
            if (bounced && sound) Sfx.Play(SfxId.Bounce, p);
        }
    }
}
