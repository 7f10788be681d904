// Stand-in for the XR Plug-in Management package (no Unity here): one loader that starts the headset
// stand-in's display and input subsystems when a headset is attached.
using System.Collections;

namespace UnityEngine.XR.Management
{
    public class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings s_Instance;
        XRManagerSettings m_Manager;

        public static XRGeneralSettings Instance => s_Instance ??= CreateInstance<XRGeneralSettings>();
        public XRManagerSettings Manager => m_Manager ??= CreateInstance<XRManagerSettings>();
    }

    public class XRManagerSettings : ScriptableObject
    {
        public XRLoader activeLoader { get; private set; }

        /// <summary>
        /// Creates one fixed loader, where the XR Plug-in Management package tries each loader
        /// configured in the settings. With no headset attached, it ends with no active loader.
        /// </summary>
        public IEnumerator InitializeLoader()
        {
            if (activeLoader != null) yield break;
            // The runtime answers a frame later.
            yield return null;
            var loader = CreateInstance<XRLoader>();
            loader.name = "OpenXRLoader";
            if (loader.Initialize()) activeLoader = loader;
        }

        public void StartSubsystems() { if (activeLoader != null) activeLoader.Start(); }
        public void StopSubsystems() { if (activeLoader != null) activeLoader.Stop(); }

        public void DeinitializeLoader()
        {
            if (activeLoader == null) return;
            activeLoader.Deinitialize();
            activeLoader = null;
        }
    }

    public class XRLoader : ScriptableObject
    {
        XRDisplaySubsystem m_Display;
        XRInputSubsystem m_Input;

        /// <summary>Fails (no subsystems) when no headset is attached.</summary>
        public bool Initialize()
        {
            if (!HeadsetStandIn.Attached) return false;
            m_Display ??= new XRDisplaySubsystem();
            m_Input ??= new XRInputSubsystem();
            return true;
        }

        public bool Start()
        {
            if (m_Display == null) return false;
            m_Display.Start();
            m_Input.Start();
            return m_Display.running;
        }

        public bool Stop()
        {
            m_Display?.Stop();
            m_Input?.Stop();
            return true;
        }

        public bool Deinitialize()
        {
            m_Display?.Destroy();
            m_Input?.Destroy();
            m_Display = null;
            m_Input = null;
            return true;
        }
    }
}
