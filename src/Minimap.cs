using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The arena seen from above in a HUD panel (id "minimap", top right): every live tank as a dot in its
    /// colour pointing its way, and the live bombs. Shown in the HUD phases while <see cref="Visible"/>;
    /// M toggles it, as do the pause menu's and the settings' MINIMAP buttons. North (+Z) is up.
    /// </summary>
    public sealed class Minimap : MonoBehaviour
    {
        const float MapWidth = 280f, Pad = 10f;
        const float TankIcon = 22f, LocalTankIcon = 30f, BombIcon = 18f;

        static readonly Color s_Back = new Color(0f, 0f, 0f, 0.4f);
        static readonly Color s_Floor = new Color(0.16f, 0.2f, 0.24f, 0.85f);

        static Minimap s_Instance;
        static bool? s_Visible;

        HudPanel m_Panel;
        RectTransform m_Arena;
        bool m_Shown;
        readonly List<Image> m_Tanks = new List<Image>();
        readonly List<Image> m_Bombs = new List<Image>();
        readonly List<Vector3> m_BombSpots = new List<Vector3>();

        /// <summary>The player's wish; it starts from GameSettings.MinimapEnabled. Callers that want it
        /// remembered store it there themselves.</summary>
        public static bool Visible
        {
            get => s_Visible ?? GameSettings.MinimapEnabled;
            set => s_Visible = value;
        }

        public static void Create()
        {
            if (s_Instance != null) return;
            Rect area = Area();
            // The frame keeps the arena's proportions within sane bounds.
            float mapHeight = Mathf.Clamp(MapWidth * area.height / area.width, 120f, 360f);
            var panel = HudPanel.Create("minimap", "Minimap", 10, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-24f, -24f), new Vector2(MapWidth + 2f * Pad, mapHeight + 2f * Pad), 36f, 14f, 1.5f);
            s_Instance = panel.gameObject.AddComponent<Minimap>();
            s_Instance.Build(panel);
        }

        static Rect Area()
        {
            Rect area = SceneRefs.PlayArea;
            return area.width > 0f && area.height > 0f ? area : new Rect(-20f, -20f, 40f, 40f);
        }

        void Build(HudPanel panel)
        {
            m_Panel = panel;
            UIKit.Stretch(HudStyle.Pill(panel.Frame, s_Back, 16, "Background").rectTransform, 0f, 0f, 0f, 0f);
            var floor = UIKit.Fill(panel.Frame, s_Floor, "Arena");
            floor.raycastTarget = false;
            HudStyle.AddOutline(floor, UIKit.WithAlpha(UIKit.Cream, 0.6f), 2f);
            m_Arena = UIKit.Stretch(floor.rectTransform, Pad, Pad, Pad, Pad);
        }

        void OnDestroy()
        {
            if (s_Instance == this) s_Instance = null;
        }

        void LateUpdate()
        {
            bool hud = HudEscRouter.HudPhase();
            if (hud && Input.GetKeyDown(KeyCode.M) && !InputGate.GameplayBlocked && !UIKit.AnyInputFocused())
            {
                Visible = !Visible;
                GameSettings.MinimapEnabled = Visible;
            }
            bool show = hud && Visible;
            if (show != m_Shown)
            {
                m_Shown = show;
                m_Panel.SetVisible(show);
            }
            // The layout editor shows the panel even when it is off, so it is kept current then too.
            if (show || m_Panel.Canvas.enabled) Refresh();
        }

        void Refresh()
        {
            Rect area = Area();
            var local = ActorRegistry.LocalPlayer;
            int used = 0;
            var actors = ActorRegistry.All;
            for (int i = 0; i < actors.Count; i++)
            {
                var tank = actors[i];
                if (tank == null || tank.Kind == TankKind.MenuBot || !tank.IsAlive) continue;
                var icon = Icon(m_Tanks, used++, MinimapIcons.Tank);
                bool mine = tank == local;
                icon.color = Palette.Get(tank.ColorIndex);
                Put(icon.rectTransform, area, tank.transform.position, mine ? LocalTankIcon : TankIcon);
                // The map's up is +Z, so a yaw turns the icon clockwise.
                icon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -tank.transform.eulerAngles.y);
                // The own dot is drawn over the others.
                if (mine) icon.transform.SetAsLastSibling();
            }
            Hide(m_Tanks, used);

            m_BombSpots.Clear();
            if (BombSystem.Instance != null) BombSystem.Instance.GetLiveBombs(m_BombSpots);
            for (int i = 0; i < m_BombSpots.Count; i++)
            {
                var icon = Icon(m_Bombs, i, MinimapIcons.Bomb);
                icon.color = UIKit.Cream;
                Put(icon.rectTransform, area, m_BombSpots[i], BombIcon);
            }
            Hide(m_Bombs, m_BombSpots.Count);
        }

        /// <summary>The pooled icon at <paramref name="index"/>, made on first need, switched on.</summary>
        Image Icon(List<Image> pool, int index, Sprite sprite)
        {
            if (index == pool.Count)
            {
                var image = UIKit.Fill(m_Arena, Color.white, sprite.name);
                image.sprite = sprite;
                image.type = Image.Type.Simple;
                image.raycastTarget = false;
                pool.Add(image);
            }
            HudStyle.SetActive(pool[index].gameObject, true);
            return pool[index];
        }

        static void Hide(List<Image> pool, int from)
        {
            for (int i = from; i < pool.Count; i++) HudStyle.SetActive(pool[i].gameObject, false);
        }

        /// <summary>Anchors the icon at the world point's place in the arena (x right, z up), clamped to it.</summary>
        static void Put(RectTransform rt, Rect area, Vector3 world, float size)
        {
            var at = new Vector2(Mathf.Clamp01((world.x - area.xMin) / area.width),
                Mathf.Clamp01((world.z - area.yMin) / area.height));
            rt.anchorMin = rt.anchorMax = at;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(size, size);
        }
    }
}
