// Stand-in for UnityEngine.XR's input devices (no Unity here): the head and two controllers of the
// headset stand-in, present while it is attached and an XR input subsystem runs.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }

    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0, HeadMounted = 1, Camera = 2, HeldInHand = 4, HandTracking = 8, EyeTracking = 16,
        TrackedDevice = 32, Controller = 64, TrackingReference = 128, Left = 256, Right = 512,
    }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string usageName) { name = usageName; }
        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> isTracked = new InputFeatureUsage<bool>("IsTracked");
        public static readonly InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static readonly InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static readonly InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static readonly InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static readonly InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static readonly InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
        public static readonly InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static readonly InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static readonly InputFeatureUsage<Vector3> devicePosition = new InputFeatureUsage<Vector3>("DevicePosition");
        public static readonly InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
        public static readonly InputFeatureUsage<Vector3> centerEyePosition = new InputFeatureUsage<Vector3>("CenterEyePosition");
        public static readonly InputFeatureUsage<Quaternion> centerEyeRotation = new InputFeatureUsage<Quaternion>("CenterEyeRotation");
    }

    /// <summary>
    /// Only supportsImpulse is filled here; Unity's struct also reports the channel count and
    /// buffer support.
    /// </summary>
    public struct HapticCapabilities
    {
        public bool supportsImpulse { get; internal set; }
    }

    public struct InputDevice
    {
        // XRNode + 1; 0 is the default (never valid) device.
        readonly int m_Node;

        internal InputDevice(XRNode node) { m_Node = (int)node + 1; }

        XRNode node => (XRNode)(m_Node - 1);
        HeadsetStandIn.Controller hand => HeadsetStandIn.Hand(node);

        public bool isValid => m_Node != 0 && HeadsetStandIn.Online;

        public InputDeviceCharacteristics characteristics =>
            m_Node == 0 ? InputDeviceCharacteristics.None
            : node == XRNode.Head ? InputDeviceCharacteristics.HeadMounted | InputDeviceCharacteristics.TrackedDevice
            : InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.TrackedDevice | InputDeviceCharacteristics.Controller
              | (node == XRNode.LeftHand ? InputDeviceCharacteristics.Left : InputDeviceCharacteristics.Right);

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => Try(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => Try(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => Try(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector3> usage, out Vector3 value) => Try(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) => Try(usage.name, out value);

        bool Try<T>(string usage, out T value)
        {
            object v = isValid ? Read(usage) : null;
            value = v is T t ? t : default;
            return v is T;
        }

        // The features each device reports; a missing one reads as absent (null).
        object Read(string usage)
        {
            var h = hand;
            if (h == null)
            {
                switch (usage)
                {
                    case "IsTracked": return true;
                    case "DevicePosition": case "CenterEyePosition": return HeadsetStandIn.HeadPosition;
                    case "DeviceRotation": case "CenterEyeRotation": return HeadsetStandIn.HeadRotation;
                    default: return null;
                }
            }
            switch (usage)
            {
                case "IsTracked": return h.IsTracked;
                // An untracked controller has no pose to report.
                case "DevicePosition": return h.IsTracked ? h.Position : null;
                case "DeviceRotation": return h.IsTracked ? h.Rotation : null;
                case "Trigger": return h.Trigger;
                case "TriggerButton": return h.Trigger >= HeadsetStandIn.PressPoint;
                case "Grip": return h.Grip;
                case "GripButton": return h.Grip >= HeadsetStandIn.PressPoint;
                case "PrimaryButton": return h.PrimaryButton;
                case "SecondaryButton": return h.SecondaryButton;
                case "MenuButton": return h.MenuButton;
                case "Primary2DAxis": return h.Stick;
                case "Primary2DAxisClick": return h.StickClick;
                default: return null;
            }
        }

        public bool TryGetHapticCapabilities(out HapticCapabilities capabilities)
        {
            capabilities = new HapticCapabilities { supportsImpulse = isValid && hand != null };
            return isValid;
        }

        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f)
        {
            var h = hand;
            if (!isValid || h == null || channel != 0) return false;
            h.HapticImpulses++;
            h.LastHapticAmplitude = Mathf.Clamp01(amplitude);
            return true;
        }
    }

    public static class InputDevices
    {
        static readonly XRNode[] s_Nodes = { XRNode.Head, XRNode.LeftHand, XRNode.RightHand };

        public static InputDevice GetDeviceAtXRNode(XRNode node)
        {
            // The centre eye is the headset itself.
            if (node == XRNode.CenterEye) node = XRNode.Head;
            if (Array.IndexOf(s_Nodes, node) < 0 || !HeadsetStandIn.Online) return default;
            return new InputDevice(node);
        }

        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            foreach (var node in s_Nodes)
            {
                var d = GetDeviceAtXRNode(node);
                if (d.isValid && (d.characteristics & desiredCharacteristics) == desiredCharacteristics) inputDevices.Add(d);
            }
        }
    }
}
