using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// One tank in the world, on the stock tank prefab. MatchClient (or MenuBots) binds it to an
    /// actor id, which lists it in ActorRegistry. The machine with authority over it (the local
    /// human's own tank, the server's bots, the menu's backdrop tanks) reads its InputSource each
    /// fixed step and drives, fires and drops bombs; every other machine moves it through TankSync.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TankActor : MonoBehaviour
    {
        int m_ActorId = -1;
        TankKind m_Kind;
        string m_Name = "";
        int m_ColorIndex;
        bool m_Alive = true;
        float m_ProtectedUntil;
        bool m_Bound;
        bool m_LocalHuman;
        bool m_Authority;
        byte m_Teleports;

        Rigidbody m_Body;
        TankSync m_Sync;
        Transform m_Visual;
        TankMotor m_Motor;
        TankGun m_Gun;
        TankBomber m_Bomber;

        public int ActorId => m_ActorId;
        public TankKind Kind => m_Kind;
        public string DisplayName => m_Name;
        public int ColorIndex => m_ColorIndex;
        public bool IsAlive => m_Alive;
        /// <summary>Spawn protection: shots and blasts don't hurt it yet.</summary>
        public bool IsProtected => m_Alive && Time.time < m_ProtectedUntil;
        public bool IsBound => m_Bound;
        public bool IsLocalHuman => m_LocalHuman;
        /// <summary>This machine drives the tank and reports its hits.</summary>
        public bool HasAuthority => m_Bound && m_Authority;
        public ITankInput InputSource { get; set; }
        public Rigidbody Body => m_Body;
        public TankMotor Motor => m_Motor;
        public TankGun Gun => m_Gun;
        public TankBomber Bomber => m_Bomber;
        /// <summary>Bumped by the server on every respawn, so a jump is never read as movement.</summary>
        public byte TeleportCounter => m_Teleports;
        internal TankSync Sync => m_Sync;

        public void AdoptTeleportCounter(byte value)
        {
            m_Teleports = value;
        }

        void Awake()
        {
            // Made here, not in field initialisers: a clone must not share its parts with the
            // template it was copied from.
            m_Body = GetComponent<Rigidbody>();
            m_Visual = transform.Find("Tank");
            m_Motor = new TankMotor(this);
            m_Gun = new TankGun(this);
            m_Bomber = new TankBomber(this);
        }

        /// <summary>Gives the tank its identity and lists it; a second bind re-lists it.</summary>
        internal void Bind(int actorId, TankKind kind, bool localHuman, bool authority, string displayName, int colorIndex)
        {
            if (m_Bound) ActorRegistry.Unregister(this);
            m_ActorId = actorId;
            m_Kind = kind;
            m_LocalHuman = localHuman;
            m_Authority = authority;
            m_Bound = true;
            m_Name = displayName ?? "";
            m_ColorIndex = colorIndex;
            // Fetched here: TankSync reads this actor in its Awake, so it is added after it.
            m_Sync = GetComponent<TankSync>();
            m_Motor.Reset(transform.eulerAngles.y);
            if (m_Sync != null) m_Sync.ResetBuffer();
            ApplyColor();
            ActorRegistry.Register(this);
        }

        internal void Unbind()
        {
            if (!m_Bound) return;
            m_Bound = false;
            InputSource = null;
            ActorRegistry.Unregister(this);
        }

        void OnDestroy()
        {
            Unbind();
        }

        internal void SetProfile(string displayName, int colorIndex)
        {
            m_Name = displayName ?? "";
            if (colorIndex == m_ColorIndex) return;
            m_ColorIndex = colorIndex;
            ApplyColor();
        }

        /// <summary>A destroyed tank hides its look and stops; only a respawn brings it back.</summary>
        internal void SetAlive(bool alive)
        {
            m_Alive = alive;
            if (!alive) m_Motor.Reset(m_Motor.Yaw);
            if (m_Visual != null) m_Visual.gameObject.SetActive(alive);
        }

        internal void Respawn(in RespawnEvent e)
        {
            SetAlive(true);
            m_ProtectedUntil = Time.time + e.Protection;
            m_Teleports = e.Teleport;
            m_Motor.Reset(e.Yaw);
            m_Gun.Reset();
            m_Bomber.Reset();
            Vector3 p = new Vector3(e.Position.x, SceneRefs.TankRootY, e.Position.z);
            // Snap places body and transform at once and drops snapshots from before the jump.
            if (m_Sync != null) m_Sync.Snap(p, e.Yaw);
            else SetPose(p, Quaternion.Euler(0f, e.Yaw, 0f));
        }

        internal void SetPose(Vector3 position, Quaternion rotation)
        {
            transform.SetPositionAndRotation(position, rotation);
            if (m_Body != null) { m_Body.position = position; m_Body.rotation = rotation; }
        }

        void FixedUpdate()
        {
            if (!m_Bound || !m_Authority || !m_Alive) return;
            // Match tanks move only while the round is being played; the menu's tanks always do.
            bool live = m_Kind == TankKind.MenuBot
                        || (GameFlow.InSession && MatchClient.Phase == MatchPhase.Playing);
            if (!live)
            {
                m_Motor.Reset(m_Motor.Yaw);
                return;
            }
            TankCommand cmd = InputSource != null ? InputSource.ReadCommand(this) : default;
            // Menus and the pause screen hold the player's own tank back.
            if (m_LocalHuman && InputGate.GameplayBlocked) cmd = default;
            m_Motor.Step(cmd, Time.fixedDeltaTime);
            if (m_Kind == TankKind.MenuBot) return;
            if (cmd.Fire) m_Gun.TryFire();
            if (cmd.DropBomb) m_Bomber.TryDrop();
        }

        /// <summary>Tints every painted material in the player's colour; the Fixed* ones keep theirs.</summary>
        void ApplyColor()
        {
            Color color = Palette.Get(m_ColorIndex);
            var block = new MaterialPropertyBlock();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0)
                {
                    block.Clear();
                    block.SetColor("_Color", color);
                    r.SetPropertyBlock(block);
                    continue;
                }
                for (int i = 0; i < mats.Length; i++)
                {
                    string n = mats[i] != null ? mats[i].name : "";
                    if (n.StartsWith("Fixed")) continue;
                    block.Clear();
                    block.SetColor("_Color", color);
                    r.SetPropertyBlock(block, i);
                }
            }
        }
    }
}
