using UnityEngine;
using Object = UnityEngine.Object;

namespace AutoVerk.Game
{
    /// <summary>
    /// Floating poles that mark spots in the world. A marker is a small scaled
    /// cylinder standing on the ground or the liquid surface, coloured through
    /// a property block, with no collider and no shadows. Nothing of this is a
    /// network object, so it never leaves the machine.
    /// </summary>
    public static class Markers
    {
        /// <summary>
        /// Alpha is 0.9 for all four colours.
        /// </summary>
        public static readonly Color Free = new Color(0.30f, 0.90f, 0.30f, 0.9f);
        public static readonly Color Clear = new Color(1.00f, 0.85f, 0.20f, 0.9f);
        public static readonly Color Blocked = new Color(1.00f, 0.25f, 0.20f, 0.9f);
        public static readonly Color Done = new Color(0.40f, 0.60f, 1.00f, 0.9f);

        static GameObject _root;
        static Material _material;

        /// <summary>Whether any marker is up.</summary>
        public static bool Showing => _root != null;

        /// <summary>A pole standing up from the spot, in the given colour.</summary>
        public static void Pole(Vector3 at, Color color, string name = "marker")
        {
            // Lifted to the liquid level when that is higher, so a pole over water stands on the
            // surface.
            at.y = Mathf.Max(at.y, Floating.GetLiquidLevel(at, 1f, LiquidType.All));
            if (_root == null) _root = new GameObject("AutoVerkMarkers");
            var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pole.name = name;
            // Without a collider, a pole never stops a character or a raycast.
            Object.Destroy(pole.GetComponent<Collider>());
            pole.transform.SetParent(_root.transform, false);
            // The cylinder primitive is 2 units tall, so a y scale of 0.4 makes 0.8 m. Raising the
            // centre by 0.4 puts the base on the spot.
            pole.transform.localScale = new Vector3(0.08f, 0.4f, 0.08f);
            pole.transform.position = at + Vector3.up * 0.4f;
            var rend = pole.GetComponent<MeshRenderer>();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // All poles share one material. The colour is carried by each renderer's property
            // block.
            rend.sharedMaterial = Material(rend.sharedMaterial);
            var props = new MaterialPropertyBlock();
            props.SetColor("_Color", color);
            rend.SetPropertyBlock(props);
        }

        public static void Hide()
        {
            // Destroying the root takes every pole with it. The shared material is kept for the
            // next Pole.
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }

        /// <summary>Everything, the shared material with it.</summary>
        public static void Destroy()
        {
            Hide();
            if (_material != null) Object.Destroy(_material);
            _material = null;
        }

        /// <summary>
        /// Built once and shared: per-renderer instances would leak on Hide,
        /// which only destroys the root. The sprites shader when it's there,
        /// otherwise a copy of the primitive's own material.
        /// </summary>
        static Material Material(Material fallback)
        {
            if (_material != null) return _material;
            // Null when the shader isn't in the build, hence the fallback.
            var shader = Shader.Find("Sprites/Default");
            _material = shader != null
                ? new Material(shader)
                : new Material(fallback);
            return _material;
        }
    }
}
