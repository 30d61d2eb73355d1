// Stand-in for Unity's rendering: mesh, material and texture as data holders; SystemInfo reports a graphics device.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public int[] triangles;
        /// <summary>
        /// RecalculateBounds does nothing in this stub, unlike Unity, which computes the mesh
        /// bounds from its vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties;
        // Stands for a material made from a shader that has these properties.
        public Material(string name, params string[] shaderProperties)
        {
            this.name = name;
            properties = shaderProperties.ToDictionary(p => p, p => (object)null);
        }
        public Material(Material source) { name = source.name; properties = new Dictionary<string, object>(source.properties); }
        public Texture mainTexture { get => properties.GetValueOrDefault("_MainTex") as Texture; set => properties["_MainTex"] = value; }
        public bool HasProperty(string property) => properties.ContainsKey(property);
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Texture
    {
        public Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => pixels = new Color[width * height];
        public void SetPixels(Color[] colors) => pixels = colors;
        public void Apply() { }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed at Vulkan here, while Unity reports the graphics API actually in use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
