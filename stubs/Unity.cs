// Stand-in for Unity (UnityEngine and its networking, scene and asset modules): a plain host that
// keeps the live objects, calls their lifecycle methods by name and does the little maths the
// plug-in needs. Members marked "stand-in only" do not exist in Unity; the host uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// Destruction happens at once here, children first, with OnDisable called before the call
        /// returns and no OnDestroy at all; Unity defers destruction to the end of the current
        /// frame and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.DestroyNow();
            }
            else if (obj is Component component && !component.destroyed)
            {
                if (component.gameObject.activeInHierarchy)
                {
                    Lifecycle.Disable(component);
                }
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            ((target as Component)?.gameObject ?? (GameObject)target).sceneName = "DontDestroyOnLoad";
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return GameObject.live.Where(obj => includeInactive || obj.activeInHierarchy).SelectMany(obj => obj.components).OfType<T>().ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Makes a live copy of a prefab, its components' fields copied (arrays too), at a position.</summary>
        internal static GameObject Instantiate(GameObject original, string name, Vector3 position)
        {
            // Unlike Unity's Instantiate, this copies every instance field, including private
            // unserialized ones, clones arrays only one level deep and copies no child objects;
            // the copy is always made active and takes the given name rather than one ending in
            // (Clone).
            GameObject copy = new GameObject(name);
            copy.activeSelf = false;
            copy.transform.position = position;
            foreach (Component component in original?.components.Where(component => !(component is Transform)) ?? new Component[0])
            {
                Component clone = copy.AddComponent(component.GetType());
                for (Type type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(component);
                        field.SetValue(clone, value is Array array ? array.Clone() : value);
                    }
                }
            }
            copy.SetActive(true);
            return copy;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal string sceneName = SceneManager.GetActiveScene().name;
        internal bool prefab;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            live.Add(this);
        }

        public int layer;

        public Transform transform { get; }

        public Scene scene => new Scene { name = sceneName };

        public bool activeSelf { get; internal set; } = true;

        public bool activeInHierarchy => !destroyed && !prefab && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy)
            {
                Lifecycle.Enable(component);
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            T component = GetComponent<T>();
            return component != null || transform.parent is null ? component : transform.parent.gameObject.GetComponentInParent<T>();
        }

        public void SetActive(bool value)
        {
            if (destroyed)
            {
                // Unity throws MissingReferenceException when a destroyed object is used; this
                // stub throws InvalidOperationException.
                throw new InvalidOperationException($"The object {name} has been destroyed but you are still trying to access it.");
            }
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy)
            {
                Propagate(value);
            }
        }

        void Propagate(bool enable)
        {
            foreach (Component component in components.ToList())
            {
                if (enable)
                {
                    Lifecycle.Enable(component);
                }
                else
                {
                    Lifecycle.Disable(component);
                }
            }
            foreach (Transform child in transform.children.Where(child => child.gameObject.activeSelf).ToList())
            {
                child.gameObject.Propagate(enable);
            }
        }

        internal void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.DestroyNow();
            }
            if (activeInHierarchy)
            {
                Propagate(false);
            }
            destroyed = true;
            components.ForEach(component => component.destroyed = true);
            live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        /// <summary>
        /// A plain stored world position: moving a parent does not move its children here, unlike
        /// Unity.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => parentTransform;
            // Reparenting here calls no OnEnable or OnDisable even when the new parent's active
            // state differs, unlike Unity.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                if (!value && gameObject.activeInHierarchy)
                {
                    Lifecycle.Disable(this);
                }
                isEnabled = value;
                if (value && gameObject.activeInHierarchy)
                {
                    Lifecycle.Enable(this);
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is called on the new instance here, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size;
    }

    /// <summary>Calls Awake, OnEnable, Start, FixedUpdate and OnDisable as Unity does.</summary>
    static class Lifecycle
    {
        internal static readonly List<Component> pendingStart = new List<Component>();

        internal static void Call(Component component, string method)
        {
            for (Type type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    info.Invoke(component, null);
                    return;
                }
            }
        }

        internal static void Enable(Component component)
        {
            if (!component.awoken)
            {
                component.awoken = true;
                Call(component, "Awake");
            }
            if (component is Behaviour behaviour && behaviour.enabled && !component.destroyed)
            {
                Call(component, "OnEnable");
                if (!component.started)
                {
                    pendingStart.Add(component);
                }
            }
        }

        internal static void Disable(Component component)
        {
            if (component is Behaviour behaviour && behaviour.enabled && component.awoken)
            {
                Call(component, "OnDisable");
            }
        }
    }

    /// <summary>Stand-in only: what the host calls to run frames.</summary>
    public static class StandIn
    {
        /// <summary>One fixed step: Start for what became enabled since the last one (OnStartServer first on the server), then FixedUpdate.</summary>
        public static void Step()
        {
            while (Lifecycle.pendingStart.Count > 0)
            {
                Component component = Lifecycle.pendingStart[0];
                Lifecycle.pendingStart.RemoveAt(0);
                if (component.started || component.destroyed || !((Behaviour)component).enabled || !component.gameObject.activeInHierarchy)
                {
                    continue;
                }
                component.started = true;
                // Every enabled NetworkBehaviour gets OnStartServer just before its Start while
                // the server is active, with no spawn needed; UNet calls it when the object is
                // spawned on the server.
                if (Networking.NetworkServer.active && component is Networking.NetworkBehaviour networkBehaviour)
                {
                    networkBehaviour.OnStartServer();
                }
                Lifecycle.Call(component, "Start");
            }
            foreach (Behaviour behaviour in GameObject.live.SelectMany(obj => obj.components).OfType<Behaviour>().ToList())
            {
                if (behaviour.started && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    Lifecycle.Call(behaviour, "FixedUpdate");
                }
            }
            Time.fixedTime += Time.fixedDeltaTime;
        }

        /// <summary>A prefab: an object outside every scene, whose components get no lifecycle calls.</summary>
        public static GameObject NewPrefab(string name)
        {
            GameObject prefab = new GameObject(name) { prefab = true };
            GameObject.live.Remove(prefab);
            return prefab;
        }

        /// <summary>Makes an asset loadable by its address.</summary>
        public static void RegisterAsset(string key, object asset)
        {
            AddressableAssets.Addressables.assets[key] = asset;
        }
    }

    public static class Time
    {
        /// <summary>
        /// A constant here; in Unity fixedDeltaTime is a settable property whose default is 0.02.
        /// </summary>
        public const float fixedDeltaTime = 0.02f;

        public static float fixedTime { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 0, so every run draws the same sequence; Unity seeds its generator
        /// differently at each launch.
        /// </summary>
        static readonly System.Random random = new System.Random(0);

        /// <summary>
        /// NextDouble stays below 1, so maxInclusive is never returned here, whereas Unity's float
        /// Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static int Max(int a, int b) => Math.Max(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));

        public static float Sqrt(float f) => (float)Math.Sqrt(f);

        public static float Cos(float f) => (float)Math.Cos(f);

        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float magnitude => (float)Math.Sqrt(x * x + y * y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public static Vector3 down => new Vector3(0, -1, 0);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public static class Physics
    {
        /// <summary>The nearest hit on the box colliders of the given layers, with the normal of the face hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float nearest = maxDistance;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>().Where(box => (layerMask & (1 << box.gameObject.layer)) != 0))
            {
                Vector3 center = box.transform.position + box.center;
                float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
                float[] min = { center.x - box.size.x / 2, center.y - box.size.y / 2, center.z - box.size.z / 2 };
                float[] max = { center.x + box.size.x / 2, center.y + box.size.y / 2, center.z + box.size.z / 2 };
                float enter = 0, exit = nearest;
                int face = -1;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    if (d[axis] == 0)
                    {
                        exit = o[axis] < min[axis] || o[axis] > max[axis] ? -1 : exit;
                        continue;
                    }
                    float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                    if (Math.Min(t1, t2) > enter)
                    {
                        enter = Math.Min(t1, t2);
                        face = axis;
                    }
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (face >= 0 && enter <= exit && enter < nearest)
                {
                    nearest = enter;
                    float[] normal = new float[3];
                    normal[face] = -Math.Sign(d[face]);
                    hitInfo = new RaycastHit { point = origin + enter * direction, normal = new Vector3(normal[0], normal[1], normal[2]) };
                }
            }
            return nearest < maxDistance;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static string activeScene = "";

        public static Scene GetActiveScene() => new Scene { name = activeScene };

        /// <summary>Destroys the objects of the scene before and makes the named one active; the host builds its objects.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject obj in GameObject.live.Where(obj => obj.sceneName != "DontDestroyOnLoad").ToList())
            {
                Object.Destroy(obj);
            }
            activeScene = sceneName;
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>Set by the host (stand-in only setter).</summary>
        public static bool active { get; set; }

        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public class NetworkIdentity : MonoBehaviour
    {
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public virtual void OnStartServer()
        {
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        internal static readonly Dictionary<object, object> assets = new Dictionary<object, object>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => new AsyncOperationHandle<TObject>(key);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        readonly object key;

        internal AsyncOperationHandle(object key)
        {
            this.key = key;
        }

        /// <summary>The asset registered under the key if it is a TObject, else null; looked up now.</summary>
        public TObject WaitForCompletion()
        {
            return key != null && AddressableAssets.Addressables.assets.TryGetValue(key, out object asset) && asset is TObject result ? result : default;
        }
    }
}
