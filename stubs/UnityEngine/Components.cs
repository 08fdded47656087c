// Stand-in for the Unity engine's built-in components: transforms, renderers, lights, cameras,
// colliders with a flat ground for raycasts, and the scene manager. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's transforms, renderers, physics queries and scene loading as plain in-memory
    /// data, and draws nothing. World position and rotation are rebuilt from the parent chain on
    /// every read. Raycasts test each enabled collider through its own Hit method and sort the hits
    /// by distance. Scenes are tracked by integer handles.
    /// </summary>
    public class Transform : Component, IEnumerable<Transform>
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.position + parentValue.rotation * Vector3.Scale(localPosition, parentValue.lossyScale);
            // This setter undoes only the parent's rotation and position, not its scale, unlike
            // Unity. Under a scaled parent, writing a position and reading it back gives a
            // different point.
            set => localPosition = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * (value - parentValue.position);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetAsLastSibling() { if (parentValue != null) { parentValue.children.Remove(this); parentValue.children.Add(this); } }
        public void SetAsFirstSibling() { if (parentValue != null) { parentValue.children.Remove(this); parentValue.children.Insert(0, this); } }
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n || c.gameObject.name == n);
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(p, lossyScale);
        /// <summary>
        /// Parent scale is ignored here as well, whereas Unity also divides by lossyScale. For a
        /// transform whose lossyScale is not one, TransformPoint and this method do not invert each
        /// other.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void Translate(Vector3 d) => position += d;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public IEnumerator<Transform> GetEnumerator() => children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, float> globals = new Dictionary<string, float>();
        /// <summary>
        /// Every name gives a new shader, even one that does not exist, where Unity returns null
        /// for an unknown shader.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public bool isSupported => true;
        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out float v) ? v : 0f;
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; values = new Dictionary<string, object>(source.values); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool HasProperty(string n) => values.ContainsKey(n);
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out object v) ? (Color)v : Color.white;
        public void SetFloat(string n, float f) => values[n] = f;
        public float GetFloat(string n) => values.TryGetValue(n, out object v) ? (float)v : 0f;
        public void SetInt(string n, int i) => values[n] = (float)i;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public void SetOverrideTag(string tag, string value) => values["tag:" + tag] = value;
        public void EnableKeyword(string k) => values["kw:" + k] = true;
        public void DisableKeyword(string k) => values.Remove("kw:" + k);
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out object v) ? (Color)v : Color.clear;
        public void SetFloat(string n, float f) => values[n] = f;
        public void Clear() => values.Clear();
        public bool isEmpty => values.Count == 0;
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.CopyFrom(this); return b; }
        internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); if (other != null) foreach (var pair in other.values) values[pair.Key] = pair.Value; }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public class Texture : Object { public int width { get; protected set; } public int height { get; protected set; } public FilterMode filterMode { get; set; } public TextureWrapMode wrapMode { get; set; } }
    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// This returns a new 1×1 texture each time, and its one pixel is the default Color, which
        /// is all zeros. Unity's whiteTexture is white.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(1, 1);
    }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType type, Vector4 border) => new Sprite { texture = texture };
    }
    public enum SpriteMeshType { FullRect, Tight }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get { if (vertices.Length == 0) return new Bounds(); var b = new Bounds(vertices[0], Vector3.zero); foreach (Vector3 v in vertices) b.Encapsulate(v); return b; } }
        public Color[] colors { get; set; } = new Color[0];
        public bool isReadable => true;
        public void MarkDynamic() { }
        public int subMeshCount => 1;
        /// <summary>
        /// Every normal is set to up whatever the triangles are, where Unity computes normals from
        /// the faces.
        /// </summary>
        public void RecalculateNormals() { normals = vertices.Select(v => Vector3.up).ToArray(); }
        public void RecalculateBounds() { }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        /// <summary>
        /// Only vertices and triangles are reset here. Normals, uv and colors keep their old
        /// arrays, whereas Unity's Clear removes all vertex data.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; }
    }
    /// <summary>
    /// mesh hands back the shared mesh itself, unlike Unity, which gives each renderer its own copy
    /// on first access. Edits made through mesh therefore reach every user of that mesh.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public enum ShadowCastingMode { Off, On }
    public class Renderer : Component
    {
        Material[] materialsValue = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => materialsValue.FirstOrDefault(); set => materialsValue = new[] { value }; }
        /// <summary>
        /// material returns the shared material rather than an instance, unlike Unity. A change to
        /// its color shows on every renderer using that material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])materialsValue.Clone(); set => materialsValue = (Material[])value.Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Bounds bounds { get; set; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public bool receiveShadows { get; set; }
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int index) { if (properties == null) blocks.Remove(index); else blocks[index] = properties.Copy(); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int index) => properties.CopyFrom(blocks.TryGetValue(index, out MaterialPropertyBlock b) ? b : null);
        public bool HasPropertyBlock() => blocks.Count != 0;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] p) => points = (Vector3[])p.Clone();
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public float spotAngle { get; set; } = 30f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4 }
    public class Camera : Behaviour
    {
        public CameraType cameraType { get; set; } = CameraType.Game;
        /// <summary>
        /// When no enabled camera is tagged MainCamera, this falls back to any enabled camera,
        /// where Unity would return null.
        /// </summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera") ?? FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            if (local.z <= 0.001f) return new Vector3(0, 0, local.z);
            float f = Screen.height / 2f / (float)Math.Tan(fieldOfView * Math.PI / 360);
            return new Vector3(Screen.width / 2f + local.x / local.z * f, Screen.height / 2f + local.y / local.z * f, local.z);
        }
        /// <summary>
        /// The screen point is ignored, and the ray always runs along the camera's forward axis.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 p) => new Ray(transform.position, transform.forward);
    }

    public class ParticleSystem : Component { public bool isPlaying { get; private set; } public void Play() => isPlaying = true; public void Stop() => isPlaying = false; }
    public class Gradient
    {
        public Color start = Color.white, end = Color.white;
        public Color Evaluate(float time) => Color.Lerp(start, end, time);
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color ambientLight { get; set; } = Color.gray;
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct LayerMask
    {
        static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Terrain", "Map", "Character", "Item" };
        public int value;
        public static int GetMask(params string[] layerNames) { int mask = 0; foreach (string n in layerNames) { int i = NameToLayer(n); if (i >= 0) mask |= 1 << i; } return mask; }
        public static int NameToLayer(string n) => names.IndexOf(n);
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        /// <summary>Distance along the ray to this collider, or -1.</summary>
        internal virtual float Hit(Ray ray, float max) => -1;
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + center, Vector3.Scale(size, transform.lossyScale));
        internal override float Hit(Ray ray, float max)
        {
            Bounds b = bounds; float tmin = 0, tmax = max;
            for (int i = 0; i < 3; i++)
            {
                float o = i == 0 ? ray.origin.x : i == 1 ? ray.origin.y : ray.origin.z, d = i == 0 ? ray.direction.x : i == 1 ? ray.direction.y : ray.direction.z;
                float lo = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z, hi = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                if (Math.Abs(d) < 1e-8f) { if (o < lo || o > hi) return -1; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d; if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2); if (tmin > tmax) return -1;
            }
            return tmin;
        }
    }
    /// <summary>
    /// Like SphereCollider and CapsuleCollider below, this keeps the base Hit, which returns -1.
    /// Raycasts therefore pass through all three, unlike in Unity.
    /// </summary>
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } public override Bounds bounds => sharedMesh == null ? base.bounds : new Bounds(transform.TransformPoint(sharedMesh.bounds.center), Vector3.Scale(sharedMesh.bounds.size, transform.lossyScale)); }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; public Vector3 center { get; set; } }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public Vector3 center { get; set; } }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Velocity changes at once, with no time step. Force and Impulse both add force divided by
        /// mass, and Acceleration and VelocityChange add the force as it is, whereas Unity scales
        /// Force and Acceleration by the fixed time step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => velocity += mode == ForceMode.VelocityChange || mode == ForceMode.Acceleration ? force : force / mass;
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction); var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (c.isTrigger && query == QueryTriggerInteraction.Ignore) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                float d = c.Hit(ray, maxDistance);
                // The normal is the reversed ray direction, not the surface normal Unity reports.
                // A box hit on its side from an angle gets a slanted normal.
                if (d >= 0 && d <= maxDistance) hits.Add(new RaycastHit { point = ray.GetPoint(d), normal = -ray.direction, distance = d, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, query);
            hit = hits.FirstOrDefault(); return hits.Length != 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1) => RaycastAll(origin, direction, maxDistance, layerMask).Length != 0;
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1) => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public struct ScriptableRenderContext { }
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void Render() { if (beginCameraRendering == null) return; foreach (Camera c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (c.enabled) beginCameraRendering(new ScriptableRenderContext(), c); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => handle == SceneManager.DontDestroyHandle ? "DontDestroyOnLoad" : SceneManager.names.TryGetValue(handle, out string n) ? n : "";
        public bool isLoaded => SceneManager.names.ContainsKey(handle);
        public bool IsValid() => handle != 0;
        public int buildIndex => handle;
        public GameObject[] GetRootGameObjects() { int h = handle; return GameObject.all.Where(g => g.sceneHandle == h && g.transform.parent == null).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }
    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string> { { 1, "Title" } };
        internal static int activeHandle = 1, nextHandle = 1;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static int sceneCount => names.Count;
        public static Scene GetActiveScene() => new Scene(activeHandle);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go = go.transform.root.gameObject; go.persistent = false; go.sceneHandle = scene.handle; }
        public static Scene GetSceneAt(int index) => new Scene(names.Keys.ElementAt(index));
        /// <summary>A single load destroys every object of the old scenes that is not kept across loads.</summary>
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // The load takes effect during this call, objects are destroyed and events fire before
            // it returns, whereas Unity finishes LoadScene in the next frame.
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in GameObject.all.ToArray()) if (!go.transform.root.gameObject.persistent && go.transform.parent == null) go.DestroyNow();
                foreach (int handle in names.Keys.ToArray()) { names.Remove(handle); sceneUnloaded?.Invoke(new Scene(handle)); }
            }
            int created = ++nextHandle; names[created] = name;
            if (mode == LoadSceneMode.Single) activeHandle = created;
            sceneLoaded?.Invoke(new Scene(created), mode);
        }
    }
}
