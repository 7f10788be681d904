using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// What the game's scene would hold, built in code by <see cref="GameRoot"/>: the camera, the
    /// network manager, the body font, the stock tank template, the arena and the music.
    /// </summary>
    public static class SceneRefs
    {
        const string RoundStartClipPath = "Music/RoundStart";
        const string GameplayMusicClipPath = "Music/GameplayLoop";

        public static Camera MainCamera { get; private set; }
        public static NetworkManager Network { get; private set; }
        public static UnityTransport Transport { get; private set; }
        public static TMP_FontAsset BodyFont { get; private set; }
        /// <summary>The stock tank every spawn is cloned from; an asset, so it never runs itself.</summary>
        public static GameObject TankPrefab { get; private set; }
        /// <summary>Height of a tank's root above the ground plane.</summary>
        public static float TankRootY { get; private set; }
        /// <summary>The arena in x/z (Rect.y holds world Z).</summary>
        public static Rect PlayArea { get; private set; }
        public static AudioClip RoundStartClip { get; private set; }
        public static AudioClip GameplayMusicClip { get; private set; }

        internal static void Build()
        {
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            MainCamera = cam.AddComponent<Camera>();
            cam.AddComponent<AudioListener>();
            cam.AddComponent<CameraController>();

            var net = new GameObject("NetworkManager");
            Network = net.AddComponent<NetworkManager>();
            Transport = net.AddComponent<UnityTransport>();
            Network.NetworkConfig.NetworkTransport = Transport;

            BodyFont = ScriptableObject.CreateInstance<TMP_FontAsset>();
            BodyFont.name = "Body";

            TankRootY = 0f;
            PlayArea = new Rect(-20f, -20f, 40f, 40f);
            TankPrefab = BuildTank();

            RoundStartClip = Resources.Load<AudioClip>(RoundStartClipPath);
            GameplayMusicClip = Resources.Load<AudioClip>(GameplayMusicClipPath);
        }

        /// <summary>
        /// The stock tank: root with the actor, its sync, body and hit box; the child "Tank" is its
        /// look (a cube at the root, which TankVisuals swaps for the model).
        /// </summary>
        static GameObject BuildTank()
        {
            var tank = new GameObject("Tank Prefab");
            // Built inactive so no Awake runs on the template; KeepAsAsset makes it a prefab.
            tank.SetActive(false);
            tank.AddComponent<Rigidbody>();
            tank.AddComponent<BoxCollider>();
            tank.AddComponent<TankActor>();
            tank.AddComponent<TankSync>();

            var look = GameObject.CreatePrimitive(PrimitiveType.Cube);
            look.name = "Tank";
            Object.DestroyImmediate(look.GetComponent<Collider>());
            look.transform.SetParent(tank.transform, false);
            look.transform.localPosition = Vector3.zero;
            Resources.KeepAsAsset(tank);
            return tank;
        }
    }
}
