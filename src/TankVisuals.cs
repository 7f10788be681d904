using UnityEngine;

namespace WeTank
{
    // Swaps the stock tank's meshes for the imported tank model while leaving every script alone.
    // The stock visual object keeps its place; only its renderers are removed and the model is
    // dropped in as a child. If the build ships without the model, Upgrade returns false and the
    // tank keeps its original look.
    public static class TankVisuals
    {
        private const string ModelPath = "WTT/WeTankTogether_Tank";
        private const string ModelChild = "WTT Model";

        private static bool s_Loaded;
        private static GameObject s_Model;
        private static bool s_HasEye;
        private static Vector3 s_Eye;

        private static readonly Vector3 s_FallbackChildOffset = new Vector3(2.13f, 0f, 2.33f);

        // Turned 180 degrees at load when the model's body sits toward -Z, so it faces +Z like the
        // stock tank.
        private static Quaternion s_Turn = Quaternion.identity;

        private static readonly System.Collections.Generic.Dictionary<string, Material> s_Materials =
            new System.Collections.Generic.Dictionary<string, Material>();
        private static Shader s_Standard;

        // Load once and keep it, so every respawn asks "is it there", never "find it again".
        public static bool Available => Load() != null;

        // The first-person eye measured off the model's crew head, in the turned model's space.
        // False when the model is absent or has no crew head.
        public static bool TryGetCockpitEye(out Vector3 eye)
        {
            Load();
            eye = s_Eye;
            return s_HasEye;
        }

        private static GameObject Load()
        {
            // This is set before loading, so a failed or missing load is remembered and never
            // retried.
            if (s_Loaded) { return s_Model; }
            s_Loaded = true;
            try { s_Model = Resources.Load<GameObject>(ModelPath); }
            catch (System.Exception e)
            {
                Debug.LogWarning("[WeTank] Couldn't load the tank model: " + e.Message);
                s_Model = null;
            }
            if (s_Model == null)
            {
                Debug.Log("[WeTank] New tank model not in this build; tanks use the original mesh.");
                return null;
            }
            s_Turn = FacingTurn(s_Model.transform);
            s_HasEye = MeasureEye(s_Model.transform, out s_Eye);
            // The eye is measured in the unturned model space, then rotated by the same turn the
            // child receives, so it matches the placed model.
            s_Eye = s_Turn * s_Eye;
            Debug.Log("[WeTank] Tank model loaded (turned " + s_Turn.eulerAngles.y.ToString("F0")
                + " deg to face +Z); first-person eye at "
                + s_Eye.x.ToString("F2") + "," + s_Eye.y.ToString("F2") + "," + s_Eye.z.ToString("F2") + ".");
            return s_Model;
        }

        // 180 if the body's centre lies toward -Z in the model's space.
        private static Quaternion FacingTurn(Transform model)
        {
            var body = FindDeep(model, "TankBody");
            var mf = body != null ? body.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null) { return Quaternion.identity; }
            Bounds b = mf.sharedMesh.bounds; // mesh-local
            // The bounds centre is carried from the body's mesh space into the model root's space,
            // so parent transforms between them count.
            return (model.worldToLocalMatrix * body.localToWorldMatrix).MultiplyPoint3x4(b.center).z < 0f
                ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
        }

        // Replaces the contents of the stock visual object; a visual that already holds the model is
        // left as it is. Returns false when the model is absent.
        public static bool Upgrade(Transform visual, bool preview)
        {
            var model = Load();
            if (model == null || visual == null) { return false; }
            // The model child acts as a marker, so calling this again does not strip or duplicate
            // anything.
            if (visual.Find(ModelChild) != null) { return true; }
            foreach (var r in visual.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mf = r.GetComponent<MeshFilter>();
                // DestroyImmediate is used so the stock renderers are gone before the model is
                // added as a child. A deferred Destroy would let GetComponentsInChildren still
                // find them this frame.
                Object.DestroyImmediate(r);
                if (mf != null) { Object.DestroyImmediate(mf); }
            }
            var child = Object.Instantiate(model, visual, false);
            child.name = ModelChild;
            child.layer = visual.gameObject.layer;
            var t = child.transform;
            // The visual object sits at an offset under the prefab root. Undoing that offset lines
            // the model up with the root, as the model is authored.
            t.localPosition = -ChildOffset();
            t.localRotation = s_Turn;
            t.localScale = Vector3.one;
            // Instantiate only sets the root's layer, so every descendant is set to match for
            // camera culling.
            foreach (var tr in child.GetComponentsInChildren<Transform>(true))
            {
                tr.gameObject.layer = visual.gameObject.layer;
            }
            foreach (var r in child.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) { mats[i] = MaterialFor(mats[i]); }
                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                r.receiveShadows = true;
            }
            foreach (var col in child.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(col); // the tank's hit zones live on the stock root
            }
            var crew = FindDeep(t, "Crew");
            // Passing -1 when the model was turned tells the bobble its forward axis is flipped.
            if (crew) { crew.gameObject.AddComponent<CrewBobble>().Setup(preview, s_Turn == Quaternion.identity ? 1f : -1f); }
            return true;
        }

        // Where the stock visual sits under the prefab root; the model is offset back by it.
        private static Vector3 ChildOffset()
        {
            // The stock visual's local position is read from the prefab's "Tank" child. If there
            // is no prefab, a fixed offset is used.
            var p = SceneRefs.TankPrefab ? SceneRefs.TankPrefab.transform.Find("Tank") : null;
            return p ? p.localPosition : s_FallbackChildOffset;
        }

        // Each imported material becomes one Standard material keeping its colour, with smoothness
        // and metallic chosen by the material's name. Cached by name.
        private static Material MaterialFor(Material imported)
        {
            if (imported == null) { return null; }
            // Renderer instances carry " (Instance)". Removing it lets copies share one cache
            // entry.
            var name = imported.name.Replace(" (Instance)", "");
            if (s_Materials.TryGetValue(name, out var cached)) { return cached; }
            if (s_Standard == null) { s_Standard = Shader.Find("Standard"); }
            // If the Standard shader can't be found, a copy of the imported material is tinted
            // instead. The HasProperty checks below skip the properties that copy lacks.
            var replacement = s_Standard != null ? new Material(s_Standard) : new Material(imported);
            replacement.name = name;
            var color = imported.HasProperty("_Color") ? imported.color : Color.white;
            float smoothness = 0.3f;
            float metallic = 0f;
            switch (name)
            {
                case "FixedTread": smoothness = 0.12f; break;
                case "FixedMetal": smoothness = 0.55f; metallic = 0.45f; break;
                case "FixedLight": smoothness = 0.75f; break;
                case "FixedSkin": smoothness = 0.28f; break;
                case "FixedHair": smoothness = 0.18f; break;
                case "FixedEye": smoothness = 0.6f; break;
            }
            replacement.color = color;
            if (replacement.HasProperty("_Glossiness")) { replacement.SetFloat("_Glossiness", smoothness); }
            if (replacement.HasProperty("_Metallic")) { replacement.SetFloat("_Metallic", metallic); }
            s_Materials[name] = replacement;
            return replacement;
        }

        // The eye sits over the head's centre, a little above its middle, and just in front of the
        // head's front face (front being -Z on a turned model), in the unturned model's space.
        private static bool MeasureEye(Transform model, out Vector3 eye)
        {
            eye = default;
            var head = FindDeep(model, "Crew_Head");
            var mf = head != null ? head.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null) { return false; }
            Bounds b = mf.sharedMesh.bounds;
            Matrix4x4 toModel = model.worldToLocalMatrix * head.localToWorldMatrix;
            Vector3 center = toModel.MultiplyPoint3x4(b.center);
            Vector3 top = toModel.MultiplyPoint3x4(new Vector3(b.center.x, b.max.y, b.center.z));
            bool turned = s_Turn != Quaternion.identity;
            // After a half turn, the model's -Z face becomes the tank's front. The eye therefore
            // steps 0.15 past that face, outward from the head.
            Vector3 front = toModel.MultiplyPoint3x4(new Vector3(b.center.x, b.center.y, turned ? b.min.z : b.max.z));
            // The eye height is 15% of the way from the head's centre up to its top.
            eye = new Vector3(center.x, Mathf.Lerp(center.y, top.y, 0.15f), front.z + (turned ? -0.15f : 0.15f));
            return true;
        }

        // Depth-first search by name; unity's transform has no recursive find.
        internal static Transform FindDeep(Transform root, string name)
        {
            if (root == null) { return null; }
            if (root.name == name) { return root; }
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindDeep(root.GetChild(i), name);
                if (found != null) { return found; }
            }
            return null;
        }
    }
}
