// Stand-in for Unity's physics, rendering and audio components and assets, holding their plain state.
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (mode == ForceMode.Force) force = force * Time.fixedDeltaTime / mass;
            else if (mode == ForceMode.Acceleration) force = force * Time.fixedDeltaTime;
            else if (mode == ForceMode.Impulse) force = force / mass;
            // Velocity changes at once here; Unity applies added force during the next physics
            // step.
            linearVelocity += force;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
    }

    public class Shader : Object
    {
        /// <summary>The host names a shader and says whether this machine's graphics support it.</summary>
        public Shader(string name, bool isSupported = true) { this.name = name; this.isSupported = isSupported; }
        public bool isSupported { get; private set; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader == null ? "" : shader.name; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>
        /// Returns the shared array itself; Unity's materials getter hands out per-renderer copies.
        /// </summary>
        public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }
        public Material sharedMaterial { get { return sharedMaterials.FirstOrDefault(); } set { sharedMaterials = new[] { value }; } }
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties; }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly System.Collections.Generic.Dictionary<string, Color> colors = new System.Collections.Generic.Dictionary<string, Color>();
        public void SetColor(string name, Color value) { colors[name] = value; }
    }

    public class Sprite : Object { }

    public static class Resources
    {
        /// <summary>Every live object of the type, assets and inactive objects included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
    }
}
