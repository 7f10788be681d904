// Stand-in for UnityEngine's subsystem registry and XR display/input subsystems (no Unity here): the
// XR loader creates them, starts and stops them; they run only while the headset stand-in is attached.
using System;
using System.Collections.Generic;
using UnityEngine.SubsystemsImplementation;
using UnityEngine.XR;

namespace UnityEngine
{
    public interface ISubsystem
    {
        bool running { get; }
        void Start();
        void Stop();
        void Destroy();
    }

    public static class SubsystemManager
    {
        // Live subsystems, from creation until Destroy.
        internal static readonly List<ISubsystem> s_Instances = new List<ISubsystem>();

        public static void GetInstances<T>(List<T> instances) where T : ISubsystem
        {
            instances.Clear();
            foreach (var s in s_Instances)
                if (s is T t) instances.Add(t);
        }
    }
}

namespace UnityEngine.SubsystemsImplementation
{
    public abstract class SubsystemWithProvider : ISubsystem
    {
        // Stand-in: constructing one registers it (real Unity creates them from descriptors).
        protected SubsystemWithProvider() { SubsystemManager.s_Instances.Add(this); }

        public bool running { get; private set; }
        // Without a headset there is nothing to drive, so a start leaves it stopped.
        public void Start() { running = HeadsetStandIn.Attached && SubsystemManager.s_Instances.Contains(this); }
        public void Stop() { running = false; }
        public void Destroy() { running = false; SubsystemManager.s_Instances.Remove(this); }
    }
}

namespace UnityEngine.XR
{
    public class XRDisplaySubsystem : SubsystemWithProvider
    {
        internal const float RefreshRate = 90f;

        public bool TryGetDisplayRefreshRate(out float refreshRate)
        {
            refreshRate = running ? RefreshRate : 0f;
            return running;
        }
    }

    [Flags]
    public enum TrackingOriginModeFlags { Unknown = 0, Device = 1, Floor = 2, TrackingReference = 4, Unbounded = 8 }

    public class XRInputSubsystem : SubsystemWithProvider
    {
        TrackingOriginModeFlags m_Mode = TrackingOriginModeFlags.Device;

        public event Action<XRInputSubsystem> trackingOriginUpdated;

        public TrackingOriginModeFlags GetSupportedTrackingOriginModes() => TrackingOriginModeFlags.Device | TrackingOriginModeFlags.Floor;

        public bool TrySetTrackingOriginMode(TrackingOriginModeFlags mode)
        {
            // Exactly one supported flag.
            if (!running || (mode & GetSupportedTrackingOriginModes()) == 0 || (mode & (mode - 1)) != 0) return false;
            if (mode != m_Mode)
            {
                m_Mode = mode;
                trackingOriginUpdated?.Invoke(this);
            }
            return true;
        }
    }

    public static class XRSettings
    {
        // Per-eye size the runtime recommends for the stand-in headset.
        const int EyeWidth = 1440, EyeHeight = 1584;

        public static string loadedDeviceName => Display(false) != null ? "OpenXR Display" : "";
        public static int eyeTextureWidth => Display(true) != null ? EyeWidth : 0;
        public static int eyeTextureHeight => Display(true) != null ? EyeHeight : 0;

        static XRDisplaySubsystem Display(bool running)
        {
            foreach (var s in SubsystemManager.s_Instances)
                if (s is XRDisplaySubsystem d && (d.running || !running)) return d;
            return null;
        }
    }
}
