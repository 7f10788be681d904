using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The main menu's turning tank in the player's colour. The tank stands on a turntable far
    /// below the arena, filmed by its own camera into the texture this image shows. It turns by
    /// itself; a drag across it spins it by hand, and it resumes turning shortly after.
    /// </summary>
    public sealed class TankPreviewView : MonoBehaviour, IDragHandler
    {
        const float TurnDegreesPerSecond = 36f;
        const float DragDegreesPerPixel = 0.5f;
        const float ResumeSeconds = 1.5f;
        static readonly Vector3 s_StagePosition = new Vector3(0f, -500f, 0f);

        GameObject m_Stage;
        Transform m_Turntable;
        Transform m_Tank;
        int m_ColorIndex = -1;
        float m_DraggedAt = -100f;

        /// <summary>The palette index the tank is painted in.</summary>
        public int ColorIndex
        {
            get => m_ColorIndex;
            set
            {
                if (value == m_ColorIndex) return;
                m_ColorIndex = value;
                ApplyColor();
            }
        }

        public static TankPreviewView Create(Transform parent, float width, float height, string name)
        {
            var image = UIKit.Rect(name, parent).gameObject.AddComponent<RawImage>();
            image.rectTransform.sizeDelta = new Vector2(width, height);
            var view = image.gameObject.AddComponent<TankPreviewView>();

            var stage = new GameObject("WeTank Tank Preview");
            DontDestroyOnLoad(stage);
            stage.transform.position = s_StagePosition;
            view.m_Stage = stage;
            view.m_Turntable = new GameObject("Turntable").transform;
            view.m_Turntable.SetParent(stage.transform, false);
            view.m_Turntable.localRotation = Quaternion.Euler(0f, 150f, 0f);

            // The stock tank's look, upgraded to the model when the build has it.
            var look = SceneRefs.TankPrefab != null ? SceneRefs.TankPrefab.transform.Find("Tank") : null;
            if (look != null)
            {
                var tank = Instantiate(look.gameObject, view.m_Turntable, false);
                tank.name = "Tank";
                tank.transform.localPosition = Vector3.zero;
                TankVisuals.Upgrade(tank.transform, true);
                view.m_Tank = tank.transform;
            }

            var cam = new GameObject("Preview Camera").AddComponent<Camera>();
            cam.transform.SetParent(stage.transform, false);
            cam.transform.localPosition = new Vector3(0f, 3.2f, -7.5f);
            cam.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, -2.6f, 7.5f));
            cam.fieldOfView = 30f;
            cam.targetTexture = new RenderTexture(Mathf.RoundToInt(width), Mathf.RoundToInt(height), 16);
            image.texture = cam.targetTexture;
            return view;
        }

        // The stage only exists for the screen: hidden with the menu.
        void OnEnable() { if (m_Stage != null) m_Stage.SetActive(true); }
        void OnDisable() { if (m_Stage != null) m_Stage.SetActive(false); }
        void OnDestroy() { if (m_Stage != null) Destroy(m_Stage); }

        void Update()
        {
            if (Time.unscaledTime - m_DraggedAt > ResumeSeconds)
                m_Turntable.Rotate(0f, TurnDegreesPerSecond * Time.unscaledDeltaTime, 0f);
        }

        public void OnDrag(PointerEventData eventData)
        {
            m_DraggedAt = Time.unscaledTime;
            m_Turntable.Rotate(0f, -eventData.delta.x * DragDegreesPerPixel, 0f);
        }

        /// <summary>Paints like TankActor: every material but the Fixed* ones takes the colour.</summary>
        void ApplyColor()
        {
            if (m_Tank == null) return;
            Color color = Palette.Get(m_ColorIndex);
            var block = new MaterialPropertyBlock();
            block.SetColor("_Color", color);
            foreach (Renderer r in m_Tank.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) { r.SetPropertyBlock(block); continue; }
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null && mats[i].name.StartsWith("Fixed")) continue;
                    r.SetPropertyBlock(block, i);
                }
            }
        }
    }
}
