// Stand-in for UnityEngine's Camera (no Unity here, nothing is drawn): settings and the projection maths.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_All = new List<Camera>();
        float? m_Aspect;
        Matrix4x4? m_Projection;

        internal override void OnAttached() => s_All.Add(this);

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                s_All.RemoveAll(c => !c);
                foreach (var c in s_All) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        // Stereo while an XR display runs (it then reports an eye texture size) and the camera targets the eyes.
        public bool stereoEnabled => stereoTargetEye != StereoTargetEyeMask.None && targetTexture == null && XR.XRSettings.eyeTextureWidth > 0;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;

        // The whole screen, or the target texture.
        Rect pixelRect => targetTexture != null ? new Rect(0, 0, targetTexture.width, targetTexture.height) : new Rect(0, 0, Screen.width, Screen.height);
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        public float aspect
        {
            get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_Aspect = value;
        }
        public Matrix4x4 projectionMatrix
        {
            get => m_Projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => m_Projection = value;
        }

        // View-space half extents of the frustum at distance z.
        Vector2 HalfExtent(float z)
        {
            float h = z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector2(h * aspect, h);
        }
        // z of the result is the distance along the camera's forward axis.
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var t = transform;
            var v = Quaternion.Inverse(t.rotation) * (world - t.position);
            var e = HalfExtent(v.z);
            var pr = pixelRect;
            return new Vector3(pr.x + (v.x / e.x * 0.5f + 0.5f) * pr.width, pr.y + (v.y / e.y * 0.5f + 0.5f) * pr.height, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            var pr = pixelRect;
            var e = HalfExtent(screen.z);
            var v = new Vector3(((screen.x - pr.x) / pr.width * 2f - 1f) * e.x, ((screen.y - pr.y) / pr.height * 2f - 1f) * e.y, screen.z);
            return transform.position + transform.rotation * v;
        }
        // A ray from the near plane through the screen point.
        public Ray ScreenPointToRay(Vector3 screen)
        {
            var near = ScreenToWorldPoint(new Vector3(screen.x, screen.y, nearClipPlane));
            var far = ScreenToWorldPoint(new Vector3(screen.x, screen.y, nearClipPlane + 1f));
            return new Ray(near, far - near);
        }
    }
}
