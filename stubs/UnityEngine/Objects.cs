// Stand-in for Unity's scene objects: game objects holding components, without rendering.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localEulerAngles { get; set; }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public void SetActive(bool value) { }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }

        public Ray ScreenPointToRay(Vector3 position) => new Ray { origin = transform.position };
    }

    public class Light : Behaviour
    {
        public Texture cookie { get; set; }
        public float spotAngle { get; set; }
        public Color color { get; set; }
    }

    public class Collider : Component
    {
        /// <summary>No physics runs here: no ray hits.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }

    public class Renderer : Component
    {
        public Material[] materials { get; set; } = Array.Empty<Material>();
    }

    public class Material : Object
    {
        public void SetTexture(string name, Texture value) { }
        public void SetFloat(string name, float value) { }
        public void SetTextureScale(string name, Vector2 value) { }
    }

    public class Terrain : Behaviour
    {
        public static Terrain activeTerrain { get; set; }
        public TerrainData terrainData { get; set; } = new();
        public int heightmapMaximumLOD { get; set; }
        public bool drawHeightmap { get; set; } = true;
        public void Flush() { }
    }

    public class TerrainData : Object
    {
        public Vector3 size { get; set; }
        public void SetHeights(int xBase, int yBase, float[,] heights) { }
    }
}
