// Stand-in for the engine's rendering objects (not the real engine): Shader (a name and a list of
// named properties), Material and MaterialPropertyBlock (named colours, floats and textures),
// Renderer, Mesh, Font and Canvas. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        private readonly List<string> propertyNames = new List<string>();
        private readonly List<ShaderPropertyType> propertyTypes = new List<ShaderPropertyType>();

        /// <summary>A shader with the given name; its properties are declared with AddProperty.</summary>
        public Shader(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Unity's Shader has no public constructor and no AddProperty; its shaders come from
        /// Shader.Find or assets, and their properties from the shader source.
        /// </summary>
        public void AddProperty(string propertyName, ShaderPropertyType type)
        {
            propertyNames.Add(propertyName);
            propertyTypes.Add(type);
        }

        public int GetPropertyCount()
        {
            return propertyNames.Count;
        }

        public string GetPropertyName(int propertyIndex)
        {
            return propertyNames[propertyIndex];
        }

        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            return propertyTypes[propertyIndex];
        }

        public int FindPropertyIndex(string propertyName)
        {
            return propertyNames.IndexOf(propertyName);
        }
    }

    // Named values shared by Material and MaterialPropertyBlock.
    internal class PropertyValues
    {
        internal Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        internal void CopyFrom(PropertyValues other)
        {
            colors = new Dictionary<string, Color>(other.colors);
            textures = new Dictionary<string, Texture>(other.textures);
        }
    }

    public class Material : Object
    {
        internal PropertyValues values = new PropertyValues();

        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader == null ? "" : shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values.CopyFrom(source.values);
        }

        internal override void OnCloned(Object original)
        {
            values = new PropertyValues();
            values.CopyFrom(((Material)original).values);
        }

        public bool HasProperty(string propertyName)
        {
            // A name given a colour or texture through SetColor or SetTexture counts as present
            // even when the shader does not declare it, whereas Unity's HasProperty answers from
            // the shader alone.
            return (shader != null && shader.FindPropertyIndex(propertyName) >= 0)
                || values.colors.ContainsKey(propertyName) || values.textures.ContainsKey(propertyName);
        }

        public void SetColor(string propertyName, Color value) { values.colors[propertyName] = value; }
        public Color GetColor(string propertyName) { return values.colors.TryGetValue(propertyName, out Color c) ? c : default(Color); }
        public void SetTexture(string propertyName, Texture value) { values.textures[propertyName] = value; }
        public Texture GetTexture(string propertyName) { return values.textures.TryGetValue(propertyName, out Texture t) ? t : null; }
    }

    public class MaterialPropertyBlock
    {
        internal PropertyValues values = new PropertyValues();

        public void SetColor(string propertyName, Color value) { values.colors[propertyName] = value; }
        public Color GetColor(string propertyName) { return values.colors.TryGetValue(propertyName, out Color c) ? c : default(Color); }
    }

    public class Renderer : Component
    {
        private PropertyValues block = new PropertyValues();

        public Material[] sharedMaterials = new Material[0];

        /// <summary>Copies the renderer's per-renderer values into the block.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.CopyFrom(block);
        }

        /// <summary>Stores a copy of the block's values as the renderer's per-renderer values.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new PropertyValues();
            if (properties != null)
                block.CopyFrom(properties.values);
        }

        internal override void OnCloned(Object original)
        {
            PropertyValues copy = new PropertyValues();
            copy.CopyFrom(block);
            block = copy;
        }
    }

    public class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];

        /// <summary>
        /// Settable here; in Unity isReadable is read-only and follows the mesh's import setting.
        /// </summary>
        public bool isReadable { get; set; } = true;
        public Bounds bounds;

        /// <summary>A copy of the vertex positions; assigning stores a copy.</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])vertexArray.Clone(); }
            set { vertexArray = (Vector3[])value.Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalArray.Clone(); }
            set { normalArray = (Vector3[])value.Clone(); }
        }

        /// <summary>Sets bounds to the box around the vertices.</summary>
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (Vector3 v in vertexArray)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 extents { get { return size * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
    }

    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public class Canvas : Behaviour
    {
        public Camera worldCamera;
    }
}
