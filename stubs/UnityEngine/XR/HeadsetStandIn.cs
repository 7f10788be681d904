// Stand-in only (not Unity API): the VR headset that the XR stand-in drives. Attached from the
// environment (WETANK_HEADSET=1) or by a test; its head pose and two controllers are plain settable state.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine.XR
{
    public static class HeadsetStandIn
    {
        /// <summary>One controller's pose and inputs, as a test or a try sets them.</summary>
        public sealed class Controller
        {
            public Vector3 Position;
            public Quaternion Rotation = Quaternion.identity;
            public bool IsTracked = true;
            public float Trigger, Grip;
            public Vector2 Stick;
            public bool PrimaryButton, SecondaryButton, MenuButton, StickClick;
            // Haptic impulses the game sent to this controller.
            public int HapticImpulses;
            public float LastHapticAmplitude;
        }

        // Analog trigger/grip at or above this reads as the button pressed.
        public const float PressPoint = 0.5f;

        static bool s_Attached = Environment.GetEnvironmentVariable("WETANK_HEADSET") == "1";

        public static Vector3 HeadPosition;
        public static Quaternion HeadRotation;
        public static Controller Left, Right;

        static HeadsetStandIn() { Reset(); }

        // Runs when the engine assembly loads, so the platform reads as Windows before anything asks.
        [ModuleInitializer]
        internal static void OnLoad()
        {
            if (s_Attached) Application.PlatformOverride = RuntimePlatform.WindowsPlayer;
        }

        /// <summary>Attaching makes the platform read as Windows (the only one offering VR);
        /// detaching is unplugging: displays stop and devices vanish. The platform stays.</summary>
        public static bool Attached
        {
            get => s_Attached;
            set
            {
                s_Attached = value;
                if (value) Application.PlatformOverride = RuntimePlatform.WindowsPlayer;
                else Stop();
            }
        }

        /// <summary>The headset stops displaying (standby, cable pulled): every display subsystem stops.</summary>
        public static void Stop()
        {
            foreach (var s in SubsystemManager.s_Instances)
                if (s is XRDisplaySubsystem) s.Stop();
        }

        /// <summary>Head at the tracking origin looking ahead; hands forward-down of it, tracked, nothing pressed.</summary>
        public static void Reset()
        {
            HeadPosition = Vector3.zero;
            HeadRotation = Quaternion.identity;
            Left = new Controller { Position = new Vector3(-0.2f, -0.3f, 0.35f) };
            Right = new Controller { Position = new Vector3(0.2f, -0.3f, 0.35f) };
        }

        public static Controller Hand(XRNode node) => node == XRNode.LeftHand ? Left : node == XRNode.RightHand ? Right : null;

        // Devices exist while attached and an input subsystem runs.
        internal static bool Online
        {
            get
            {
                if (!s_Attached) return false;
                foreach (var s in SubsystemManager.s_Instances)
                    if (s is XRInputSubsystem && s.running) return true;
                return false;
            }
        }
    }
}
