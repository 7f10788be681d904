/*
 * Reads the left and right XR controllers into cached per-frame snapshots and answers held,
 * pressed and released queries from them. Every public query calls Poll first. When the rig is
 * active and the frame number has changed, Poll moves the current snapshots to the previous ones,
 * finds each hand's device and reads its features. Edge queries compare the two snapshots, while
 * an inactive rig clears them all so nothing reads as held. Poll also picks the pointer hand from
 * fresh trigger presses, and haptics use the devices cached by the last Poll.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

namespace WeTank
{
    public static class XrInput
    {
        public enum Hand { Left, Right }

        /// <summary>
        /// Drive and Stick return zero below this length; (0.1, 0.1) has length about 0.14, so it
        /// returns zero.
        /// </summary>
        private const float StickDeadZone = 0.18f;
        /// <summary>
        /// This is hysteresis for an analogue trigger. A released trigger must reach 0.55 to count
        /// as held, and a held one stays held until it drops below 0.4.
        /// </summary>
        private const float TriggerPress = 0.55f;
        private const float TriggerRelease = 0.4f;
        /// <summary>
        /// Read tries these custom usages before devicePosition and deviceRotation.
        /// </summary>
        private static readonly InputFeatureUsage<Vector3> PointerPosition = new InputFeatureUsage<Vector3>("PointerPosition");
        private static readonly InputFeatureUsage<Quaternion> PointerRotation = new InputFeatureUsage<Quaternion>("PointerRotation");
        private static readonly List<InputDevice> s_Devices = new List<InputDevice>();

        private static InputDevice s_LeftDevice, s_RightDevice;
        private static State s_Left, s_Right, s_PrevLeft, s_PrevRight;
        /// <summary>
        /// -1 marks the cleared state, so Poll resets only once while the rig stays inactive.
        /// </summary>
        private static int s_Frame = -1;
        /// <summary>
        /// It starts below -1 so PointerJustSwitched is false before any switch, even while s_Frame
        /// is -1.
        /// </summary>
        private static int s_PointerSwitchFrame = -2;
        private static Hand s_PointerHand = Hand.Right;

        /// <summary>
        /// The Has flags record whether the device reported that button at all. Queries use them to
        /// let stick click stand in for a missing button.
        /// </summary>
        private struct State
        {
            public bool Valid;
            public bool HasPrimary, HasSecondary, HasMenu;
            public Vector2 Stick;
            public bool Trigger, Grip, Primary, Secondary, Menu, StickClick;
            public bool PoseValid;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        public static Vector2 Drive
        {
            get
            {
                Poll();
                // The left stick drives whenever a left controller is found; otherwise the right
                // stick does. Grabbing with the driving hand stops driving.
                bool left = s_Left.Valid;
                if (XrRig.IsGrabbing(left ? Hand.Left : Hand.Right)) return Vector2.zero;
                Vector2 d = left ? s_Left.Stick : s_Right.Stick;
                return d.magnitude < StickDeadZone ? Vector2.zero : d;
            }
        }

        public static bool FireHeld { get { Poll(); return s_Left.Trigger || s_Right.Trigger; } }

        public static bool BombHeld
        {
            get
            {
                Poll();
                // Left stick click acts as the bomb button on a left controller that has no
                // primary button.
                return s_Left.Primary || s_Right.Primary ||
                       (s_Left.Valid && !s_Left.HasPrimary && s_Left.StickClick);
            }
        }

        private static bool PeekButton(in State right, in State left)
        {
            // Peek uses either secondary button, or right stick click when the right controller
            // lacks a secondary button.
            return left.Secondary || right.Secondary || (right.Valid && !right.HasSecondary && right.StickClick);
        }

        public static bool PeekDown { get { Poll(); return PeekButton(s_Right, s_Left) && !PeekButton(s_PrevRight, s_PrevLeft); } }
        public static bool PeekUp { get { Poll(); return !PeekButton(s_Right, s_Left) && PeekButton(s_PrevRight, s_PrevLeft); } }

        /// <summary>
        /// This applies only when the right controller has a secondary button, because otherwise
        /// right stick click is the peek button.
        /// </summary>
        public static bool NextViewDown { get { Poll(); return s_Right.HasSecondary && s_Right.StickClick && !s_PrevRight.StickClick; } }

        public static bool MenuDown
        {
            get
            {
                Poll();
                if ((s_Left.Menu && !s_PrevLeft.Menu) || (s_Right.Menu && !s_PrevRight.Menu)) return true;
                // When neither controller reports a menu button, a fresh left stick click opens
                // the menu. It does so only if the left controller has a primary button, since
                // otherwise that click is the bomb button.
                return !s_Left.HasMenu && !s_Right.HasMenu
                    && s_Left.HasPrimary && s_Left.StickClick && !s_PrevLeft.StickClick;
            }
        }

        /// <summary>
        /// This is true only in the frame a trigger press changed the pointer hand. The untracked
        /// fallback at the end of Poll does not set it.
        /// </summary>
        public static bool PointerJustSwitched { get { Poll(); return s_PointerSwitchFrame == s_Frame; } }
        public static Hand PointerHand { get { Poll(); return s_PointerHand; } }

        public static bool TriggerHeld(Hand hand) { Poll(); return Get(hand).Trigger; }
        /// <summary>
        /// Down and Up last a single frame, because the next frame's Poll moves the current
        /// snapshot to the previous one.
        /// </summary>
        public static bool TriggerDown(Hand hand) { Poll(); return Get(hand).Trigger && !GetPrev(hand).Trigger; }
        public static bool TriggerUp(Hand hand) { Poll(); return !Get(hand).Trigger && GetPrev(hand).Trigger; }
        public static bool GripHeld(Hand hand) { Poll(); return Get(hand).Grip; }
        public static bool GripDown(Hand hand) { Poll(); return Get(hand).Grip && !GetPrev(hand).Grip; }
        public static bool GripUp(Hand hand) { Poll(); return !Get(hand).Grip && GetPrev(hand).Grip; }

        public static Vector2 Stick(Hand hand)
        {
            Poll();
            Vector2 s = Get(hand).Stick;
            return s.magnitude < StickDeadZone ? Vector2.zero : s;
        }

        public static bool IsTracked(Hand hand) { Poll(); return Get(hand).PoseValid; }

        /// <summary>
        /// The outputs are written even when the result is false. A missing device gives zero
        /// position and identity rotation.
        /// </summary>
        public static bool TryGetAim(Hand hand, out Vector3 position, out Quaternion rotation)
        {
            Poll();
            var s = Get(hand);
            position = s.Position; rotation = s.Rotation;
            return s.PoseValid;
        }

        public static bool TryGetHead(out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;

            var head = InputDevices.GetDeviceAtXRNode(XRNode.Head);
            // Some runtimes expose the headset only at CenterEye, so that node is tried next.
            if (!head.isValid) head = InputDevices.GetDeviceAtXRNode(XRNode.CenterEye);
            if (!head.isValid) return false;

            bool pos = head.TryGetFeatureValue(CommonUsages.centerEyePosition, out position) ||
                       head.TryGetFeatureValue(CommonUsages.devicePosition, out position);
            bool rot = head.TryGetFeatureValue(CommonUsages.centerEyeRotation, out rotation) ||
                       head.TryGetFeatureValue(CommonUsages.deviceRotation, out rotation);

            // An all-zero quaternion is no usable rotation, so it is replaced with identity and
            // counted as missing.
            if (rot && rotation.x == 0f && rotation.y == 0f && rotation.z == 0f && rotation.w == 0f)
            {
                rotation = Quaternion.identity;
                rot = false;
            }
            return pos && rot;
        }

        public static void Rumble(float amplitude, float seconds)
        {
            // This does nothing while the rig is inactive; otherwise Poll refreshes the cached
            // devices before each buzz.
            if (!XrRig.IsActive) return;
            Poll();
            Buzz(s_LeftDevice, amplitude, seconds);
            Buzz(s_RightDevice, amplitude, seconds);
        }

        public static void Rumble(Hand hand, float amplitude, float seconds)
        {
            if (!XrRig.IsActive) return;
            Poll();
            Buzz(hand == Hand.Left ? s_LeftDevice : s_RightDevice, amplitude, seconds);
        }

        private static void Buzz(InputDevice device, float amplitude, float seconds)
        {
            if (!device.isValid) return;
            try
            {
                // Amplitude is clamped to 0 to 1 and duration to 0.01 to 1 seconds. The impulse
                // goes to channel 0 only where impulses are supported, and any exception is
                // swallowed so haptics never interrupt the caller.
                if (device.TryGetHapticCapabilities(out var caps) && caps.supportsImpulse)
                    device.SendHapticImpulse(0u, Mathf.Clamp01(amplitude), Mathf.Clamp(seconds, 0.01f, 1f));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// This returns a copy of the struct, so callers cannot change the cached state through it.
        /// </summary>
        private static State Get(Hand hand) { return hand == Hand.Left ? s_Left : s_Right; }
        private static State GetPrev(Hand hand) { return hand == Hand.Left ? s_PrevLeft : s_PrevRight; }

        internal static void Reset()
        {
            s_Right = s_Left = s_PrevRight = s_PrevLeft = new State();
            s_LeftDevice = s_RightDevice = default;
            s_Frame = -1;
        }

        private static void Poll()
        {
            if (!XrRig.IsActive)
            {
                if (s_Frame != -1) Reset();
                return;
            }

            int frame = Time.frameCount;
            // Within one frame the snapshots stay fixed, so all queries agree and each edge is
            // seen for the whole frame.
            if (frame == s_Frame) return;
            s_Frame = frame;

            // The previous state has to be saved before Read overwrites the current one, or every
            // edge query would compare a state with itself.
            s_PrevLeft = s_Left;
            s_PrevRight = s_Right;
            s_LeftDevice = Find(XRNode.LeftHand, InputDeviceCharacteristics.Left);
            s_RightDevice = Find(XRNode.RightHand, InputDeviceCharacteristics.Right);
            Read(s_LeftDevice, ref s_Left);
            Read(s_RightDevice, ref s_Right);

            Hand prev = s_PointerHand;
            // The right hand wins when both triggers are pressed in the same frame.
            if (s_Right.Trigger && !s_PrevRight.Trigger) s_PointerHand = Hand.Right;
            else if (s_Left.Trigger && !s_PrevLeft.Trigger) s_PointerHand = Hand.Left;

            if (s_PointerHand != prev) s_PointerSwitchFrame = frame;

            // When the pointer hand is untracked, the pointer moves to the other hand if that one
            // is tracked. Otherwise the pointer stays where it is.
            if (!Get(s_PointerHand).PoseValid)
            {
                Hand other = s_PointerHand == Hand.Right ? Hand.Left : Hand.Right;
                if (Get(other).PoseValid) s_PointerHand = other;
            }
        }

        private static InputDevice Find(XRNode node, InputDeviceCharacteristics side)
        {
            // Poll prefers the device at the node. Failing that, it takes the first controller
            // with the matching side, or default (an invalid device) if there is none.
            var d = InputDevices.GetDeviceAtXRNode(node);
            if (d.isValid) return d;

            // The shared list is cleared and reused on each call.
            s_Devices.Clear();
            InputDevices.GetDevicesWithCharacteristics(InputDeviceCharacteristics.Controller | side, s_Devices);
            return s_Devices.Count > 0 ? s_Devices[0] : default;
        }

        private static void Read(InputDevice d, ref State s)
        {
            // The old held value is kept before the reset so the trigger threshold can apply
            // hysteresis.
            bool wasTrigger = s.Trigger;
            // Every field is reset on each read, so a missing device gives an all-false state with
            // identity rotation.
            s = new State { Rotation = Quaternion.identity };
            if (!d.isValid) return;
            s.Valid = true;

            d.TryGetFeatureValue(CommonUsages.primary2DAxis, out s.Stick);

            if (d.TryGetFeatureValue(CommonUsages.trigger, out float t))
                s.Trigger = t >= (wasTrigger ? TriggerRelease : TriggerPress);
            else
                d.TryGetFeatureValue(CommonUsages.triggerButton, out s.Trigger);

            // The boolean grip button is used when reported. Only without one does the analogue
            // grip count, as held above 0.6.
            if (!d.TryGetFeatureValue(CommonUsages.gripButton, out s.Grip)
                && d.TryGetFeatureValue(CommonUsages.grip, out float g))
                s.Grip = g > 0.6f;

            s.HasPrimary = d.TryGetFeatureValue(CommonUsages.primaryButton, out s.Primary);
            s.HasSecondary = d.TryGetFeatureValue(CommonUsages.secondaryButton, out s.Secondary);
            s.HasMenu = d.TryGetFeatureValue(CommonUsages.menuButton, out s.Menu);
            d.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out s.StickClick);

            bool posRead = d.TryGetFeatureValue(PointerPosition, out s.Position)
                           || d.TryGetFeatureValue(CommonUsages.devicePosition, out s.Position);
            bool rotRead = d.TryGetFeatureValue(PointerRotation, out s.Rotation)
                           || d.TryGetFeatureValue(CommonUsages.deviceRotation, out s.Rotation);
            if (rotRead && s.Rotation.x == 0f && s.Rotation.y == 0f && s.Rotation.z == 0f && s.Rotation.w == 0f)
            {
                rotRead = false;
                s.Rotation = Quaternion.identity;
            }
            d.TryGetFeatureValue(CommonUsages.isTracked, out bool tracked);
            // The pose is valid only when both position and rotation were read and the device
            // reports tracking or a nonzero position.
            s.PoseValid = posRead && rotRead && (tracked || s.Position != Vector3.zero);
        }
    }
}
