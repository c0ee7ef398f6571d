/*
 * Builds the materials and collider-less primitives the mod draws with. It looks up its two
 * shaders by name once and caches them until Reset. Lit falls back to the unlit glow shader, and
 * both material makers return null when no shader is found. Prim then keeps the primitive's
 * default material. DestroyWithMaterials destroys an object together with the materials on its
 * renderers.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace NukeStrike
{
    // Materials and primitives for the parts the mod draws itself (plane, bomb, beacon, laser, simple explosion).
    internal static class Visuals
    {
        private const string LitShader = "SLZ/LitMAS/LitMAS Opaque";
        private const string GlowShader = "Universal Render Pipeline/Unlit";

        // looked up once per level (shaders go with the level)
        private static Shader _lit, _glow;
        /// <summary>
        /// This flag is set before the lookup, so a shader that is not found is not searched for
        /// again on every call until Reset.
        /// </summary>
        private static bool _looked;

        /// <summary>
        /// Clears the cache so the next Lit or Glow call searches the shaders of the new level.
        /// </summary>
        public static void Reset()
        {
            _lit = _glow = null;
            _looked = false;
        }

        private static void Find()
        {
            if (_looked) return;
            _looked = true;
            _lit = Shader.Find(LitShader);
            _glow = Shader.Find(GlowShader);
            // Without the lit shader, lit parts are drawn unlit. Lit then returns null only when
            // both shaders are missing.
            if (_lit == null) _lit = _glow;
        }

        public static Material Lit(Color color, float smoothness, float metallic)
        {
            Find();
            if (_lit == null) return null;
            var m = new Material(_lit);
            m.SetColor("_BaseColor", color);
            m.SetFloat("_Smoothness", smoothness);
            m.SetFloat("_Metallic", metallic);
            return m;
        }

        // null when the level has no shader for it
        public static Material Glow(Color color, float intensity)
        {
            Find();
            if (_glow == null) return null;
            var m = new Material(_glow);
            // The emission is the colour scaled by intensity. For example, red (1, 0, 0) at
            // intensity 4 gives (4, 0, 0), brighter than the albedo.
            SetGlow(m, color, color * intensity);
            return m;
        }

        public static void SetGlow(Material mat, Color albedo, Color emission)
        {
            if (mat == null) return;
            mat.SetColor("_BaseColor", albedo);
            mat.SetColor("_EmissionColor", emission);
            // The emission colour takes effect in URP shaders only with this keyword on.
            mat.EnableKeyword("_EMISSION");
        }

        // A primitive without its collider: nothing may hit or stand on it.
        public static GameObject Prim(PrimitiveType type, string name, Transform parent, Vector3 localPos, Vector3 localScale,
                                      Material mat, Quaternion? localRot = null, bool shadows = false)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            // Unity destroys the collider at the end of the frame, not at once, so it still exists
            // during the rest of this frame.
            Object.Destroy(go.GetComponent<Collider>());
            // With worldPositionStays false, the position, rotation and scale below are taken
            // relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot ?? Quaternion.identity;
            go.transform.localScale = localScale;
            var r = go.GetComponent<MeshRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            return go;
        }

        public static void DestroyWithMaterials(GameObject go)
        {
            if (go == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r.sharedMaterial != null) Object.Destroy(r.sharedMaterial);
            Object.Destroy(go);
        }
    }
}
