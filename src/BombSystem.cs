using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Every bomb on the ground. A bomb arms a second after it is dropped; an armed bomb is set off
    /// by any live tank that comes close (the machine with authority over that tank tells the
    /// server), and the server blasts it, killing the tanks in reach, or lets it fizzle when it
    /// has lain too long. Every machine removes a bomb when the server's detonation arrives.
    /// </summary>
    public sealed class BombSystem : MonoBehaviour
    {
        public const float ArmSeconds = 1f;
        public const float TriggerRadius = 1.5f;
        public const float BlastRadius = 3f;
        public const float Lifetime = 20f;
        /// <summary>A trigger report is repeated this often while nothing comes back.</summary>
        const float ReportInterval = 0.5f;
        /// <summary>Past its lifetime plus this, a guest drops a bomb the server never detonated.</summary>
        const float OrphanGrace = 3f;

        internal sealed class Bomb
        {
            public int Owner;
            public ushort Id;
            public Vector3 Position;
            public float Age;
            public bool Armed;
            public float ReportedAt = float.NegativeInfinity;
            public GameObject View;
        }

        public static BombSystem Instance { get; private set; }

        readonly List<Bomb> m_Live = new List<Bomb>();

        internal static BombSystem Ensure()
        {
            if (Instance == null)
            {
                var go = new GameObject("Bombs");
                DontDestroyOnLoad(go);
                Instance = go.AddComponent<BombSystem>();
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

        /// <summary>Fills the list with the positions of the bombs on the ground (for the minimap).</summary>
        public void GetLiveBombs(List<Vector3> into)
        {
            into.Clear();
            foreach (var b in m_Live) into.Add(b.Position);
        }

        internal int CountOf(int ownerId)
        {
            int n = 0;
            foreach (var b in m_Live) if (b.Owner == ownerId) n++;
            return n;
        }

        internal Bomb Find(int ownerId, ushort bombId)
        {
            foreach (var b in m_Live) if (b.Owner == ownerId && b.Id == bombId) return b;
            return null;
        }

        /// <summary>The bombs older than the given age (the server fizzles them).</summary>
        internal void CollectOlderThan(float age, List<Bomb> into)
        {
            into.Clear();
            foreach (var b in m_Live) if (b.Age >= age) into.Add(b);
        }

        internal void Spawn(in BombDrop drop)
        {
            if (Find(drop.OwnerId, drop.BombId) != null) return;
            var bomb = new Bomb
            {
                Owner = drop.OwnerId,
                Id = drop.BombId,
                Position = drop.Position,
                Age = Mathf.Max(0f, drop.Age),
            };
            bomb.Armed = bomb.Age >= ArmSeconds;
            CrewBobble.OnBombDropped(drop.Position);
            Sfx.Play(SfxId.BombDrop, drop.Position);

            bomb.View = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            bomb.View.name = "Bomb " + drop.OwnerId + "/" + drop.BombId;
            var col = bomb.View.GetComponent<Collider>();
            if (col != null) DestroyImmediate(col);
            bomb.View.transform.SetParent(transform, false);
            bomb.View.transform.localScale = new Vector3(0.9f, 0.15f, 0.9f);
            bomb.View.transform.position = drop.Position + Vector3.up * 0.15f;
            var r = bomb.View.GetComponent<Renderer>();
            if (r != null)
            {
                var block = new MaterialPropertyBlock();
                block.SetColor("_Color", Palette.Get(drop.ColorIndex));
                r.SetPropertyBlock(block);
            }
            m_Live.Add(bomb);
        }

        /// <summary>Removes the bomb the server detonated; a blast sounds, a fizzle goes quietly.</summary>
        internal void Detonate(in BombDetonation d)
        {
            for (int i = 0; i < m_Live.Count; i++)
            {
                if (m_Live[i].Owner != d.OwnerId || m_Live[i].Id != d.BombId) continue;
                RemoveAt(i);
                break;
            }
            if (d.Fizzle) return;
            Sfx.Play(SfxId.BombBlast, d.Position);
            var local = ActorRegistry.LocalPlayer;
            if (local != null && (local.transform.position - d.Position).sqrMagnitude < 100f)
                XrInput.Rumble(0.8f, 0.3f);
        }

        void RemoveAt(int i)
        {
            if (m_Live[i].View != null) Destroy(m_Live[i].View);
            m_Live.RemoveAt(i);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            float now = Time.time;
            for (int i = m_Live.Count - 1; i >= 0; i--)
            {
                var b = m_Live[i];
                b.Age += dt;
                if (!MatchServer.IsRunning && b.Age > Lifetime + OrphanGrace) { RemoveAt(i); continue; }
                if (!b.Armed)
                {
                    if (b.Age < ArmSeconds) continue;
                    b.Armed = true;
                    Sfx.Play(SfxId.BombArm, b.Position);
                }
                if (now - b.ReportedAt < ReportInterval) continue;
                TankActor near = OwnTankNear(b.Position);
                if (near == null) continue;
                b.ReportedAt = now;
                MatchClient.SendBombTrigger(new BombTrigger { OwnerId = b.Owner, BombId = b.Id, TriggererId = near.ActorId });
            }
        }

        /// <summary>A live tank this machine drives within trigger reach of the point, or null.</summary>
        static TankActor OwnTankNear(Vector3 point)
        {
            var all = ActorRegistry.All;
            for (int i = 0; i < all.Count; i++)
            {
                var tank = all[i];
                if (tank == null || !tank.HasAuthority || !tank.IsAlive || tank.Kind == TankKind.MenuBot) continue;
                Vector3 d = tank.transform.position - point;
                d.y = 0f;
                if (d.sqrMagnitude <= TriggerRadius * TriggerRadius) return tank;
            }
            return null;
        }
    }
}
