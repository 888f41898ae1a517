// Stand-in for the Unity engine's rendering objects, so the mod runs here. Plain holders: nothing is
// drawn, but what the mod sets (a material, a colour in a property block) can be read back.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.clear;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        private MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public void SetPropertyBlock(MaterialPropertyBlock block) => _block = block;
        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            foreach (var name in new[] { "_Color" }) block.SetColor(name, _block.GetColor(name));
        }
    }

    public class MeshRenderer : Renderer { }

    public class Sprite : Object { }

    public class Font : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
