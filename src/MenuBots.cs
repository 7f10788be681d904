using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The tanks driving behind the main menu: a few MenuBot tanks on ScriptedDriver, local only
    /// (no network, no shots). Stopped when a session starts, back when the main menu returns.
    /// </summary>
    public static class MenuBots
    {
        const int Count = 4;
        /// <summary>Far above any match's ids, so the backdrop never collides with a seat.</summary>
        const int FirstActorId = 100000;

        static readonly List<TankActor> s_Tanks = new List<TankActor>();
        static bool s_Wanted;

        public static void Start()
        {
            if (!s_Wanted)
            {
                s_Wanted = true;
                GameFlow.Changed += OnFlowChanged;
            }
            Spawn();
        }

        public static void Stop()
        {
            foreach (var tank in s_Tanks)
            {
                if (tank == null) continue;
                tank.Unbind();
                tank.gameObject.SetActive(false);
                Object.Destroy(tank.gameObject);
            }
            s_Tanks.Clear();
        }

        static void OnFlowChanged()
        {
            if (GameFlow.State == FlowState.MainMenu) Spawn();
        }

        static void Spawn()
        {
            if (s_Tanks.Count > 0 || SceneRefs.TankPrefab == null) return;
            Rect area = SceneRefs.PlayArea;
            int firstColor = Mathf.FloorToInt(FxRandom.Value() * Palette.Count);
            for (int i = 0; i < Count; i++)
            {
                var go = Object.Instantiate(SceneRefs.TankPrefab);
                go.name = "Menu Tank " + i;
                TankVisuals.Upgrade(go.transform.Find("Tank"), false);
                var tank = go.GetComponent<TankActor>();
                // Spread round the arena's middle, each heading its own way.
                float angle = i * Mathf.PI * 2f / Count;
                var p = new Vector3(area.center.x + Mathf.Cos(angle) * area.width * 0.25f, SceneRefs.TankRootY,
                    area.center.y + Mathf.Sin(angle) * area.height * 0.25f);
                float yaw = FxRandom.Range(0f, 360f);
                tank.SetPose(p, Quaternion.Euler(0f, yaw, 0f));
                tank.Bind(FirstActorId + i, TankKind.MenuBot, false, true, "", (firstColor + i * 3) % Palette.Count);
                tank.InputSource = new ScriptedDriver();
                s_Tanks.Add(tank);
            }
        }
    }
}
