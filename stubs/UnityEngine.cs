// Stand-in for the Unity engine (UnityEngine): the scene, its frame loop and the engine types the
// scripts use. Host side: GameObject.CreatePrefab, PlayerLoop.Step, Input.Press,
// Object.FindObjectsOfType and Application.Quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        bool destroyed;

        //False once destroyed
        public static implicit operator bool(Object _object)
        {
            return _object != null && !_object.destroyed;
        }

        /// <summary>
        /// Destruction is immediate here; Unity destroys the object only after the current Update
        /// loop.
        /// </summary>
        public static void Destroy(Object _object)
        {
            if (!_object)
                return;

            if (_object is GameObject gameObject)
            {
                for (int i = gameObject.transform.childCount - 1; i >= 0; i--)
                    Destroy(gameObject.transform.GetChild(i).gameObject);
                foreach (var component in gameObject.components.ToArray())
                    Destroy(component);
                gameObject.transform.parent = null;
                GameObject.scene.Remove(gameObject);
            }
            else if (_object is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour)
                    behaviour.Stop();
            }
            _object.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object _object)
        {
            //Only one scene is ever loaded, so everything outlives scene loads
        }

        public static GameObject Instantiate(GameObject _original, Transform _parent)
        {
            var copy = Copy(_original, _parent);
            Wake(copy);
            return copy;
        }

        /// <summary>
        /// The rotation is ignored here; Unity sets it on the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject _original, Vector3 _position, Quaternion _rotation)
        {
            var copy = Copy(_original, null);
            copy.transform.position = _position;
            Wake(copy);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.scene.SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
        }

        //New components with the original's public and serialized fields, not yet woken
        static GameObject Copy(GameObject _original, Transform _parent)
        {
            var copy = new GameObject(_original.name + "(Clone)");
            copy.transform.parent = _parent;
            copy.transform.position = _original.transform.position;
            foreach (var component in _original.components.Where(c => c is not Transform))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType());
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                            field.SetValue(clone, field.GetValue(component));
                    }
                }
                copy.Attach(clone);
            }
            for (int i = 0; i < _original.transform.childCount; i++)
                Copy(_original.transform.GetChild(i).gameObject, copy.transform);
            return copy;
        }

        static void Wake(GameObject _gameObject)
        {
            foreach (var behaviour in _gameObject.components.OfType<MonoBehaviour>().ToArray())
                behaviour.Send("Awake");
            for (int i = 0; i < _gameObject.transform.childCount; i++)
                Wake(_gameObject.transform.GetChild(i).gameObject);
        }
    }

    public class GameObject : Object
    {
        //Scene objects; prefabs are assets and stay out of it
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        readonly bool isPrefab;

        public Transform transform { get; }

        public GameObject(string _name) : this(_name, false)
        {
        }

        GameObject(string _name, bool _isPrefab)
        {
            name = _name;
            isPrefab = _isPrefab;
            transform = Attach(new Transform());
            if (!isPrefab)
                scene.Add(this);
        }

        public static GameObject CreatePrefab(string _name)
        {
            return new GameObject(_name, true);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            if (!isPrefab && component is MonoBehaviour behaviour)
                behaviour.Send("Awake");
            return component;
        }

        internal T Attach<T>(T _component) where T : Component
        {
            _component.gameObject = this;
            components.Add(_component);
            return _component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            return transform.GetComponentInChildren<T>();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.childCount; i++)
                found = transform.GetChild(i).GetComponentInChildren<T>();
            return found;
        }
    }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 position;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int _index)
        {
            return children[_index];
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        //Runs to the first yield now, then on once a frame
        public void StartCoroutine(IEnumerator _routine)
        {
            if (_routine.MoveNext())
                coroutines.Add(_routine);
        }

        /// <summary>
        /// A routine resumes the next frame whatever it yields; Unity waits for WaitForSeconds and
        /// other yield instructions.
        /// </summary>
        internal void MoveCoroutines()
        {
            foreach (var routine in coroutines.ToArray())
            {
                if (this && !routine.MoveNext())
                    coroutines.Remove(routine);
            }
        }

        internal void Stop()
        {
            Send("OnDestroy");
            coroutines.Clear();
        }

        //Messages are found by name, private ones too
        internal void Send(string _message)
        {
            GetType().GetMethod(_message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            // No Awake is sent here; Unity's CreateInstance calls Awake on the new asset.
            return new T();
        }
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1.0f;
    }

    public class Texture2D : Object
    {
        readonly int width;
        readonly Color[] pixels;

        public Texture2D(int _width, int _height)
        {
            width = _width;
            pixels = new Color[_width * _height];
        }

        public void SetPixel(int _x, int _y, Color _color)
        {
            pixels[_y * width + _x] = _color;
        }

        /// <summary>
        /// Out-of-range coordinates throw here; Unity's GetPixel clamps or repeats them by wrap
        /// mode.
        /// </summary>
        public Color GetPixel(int _x, int _y)
        {
            return pixels[_y * width + _x];
        }

        public void Apply()
        {
            //No GPU here: the pixels set are already what the texture holds
        }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    #region Attributes

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string _header)
        {
        }
    }

    public class CreateAssetMenuAttribute : Attribute
    {
        public string menuName;
    }

    #endregion
    #region Values

    public struct Vector2
    {
        public float x, y;

        public Vector2(float _x, float _y)
        {
            x = _x;
            y = _y;
        }

        public static implicit operator Vector3(Vector2 _vector) => new Vector3(_vector.x, _vector.y, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public static Vector3 zero => new Vector3(0, 0, 0);

        public Vector3(float _x, float _y, float _z)
        {
            x = _x;
            y = _y;
            z = _z;
        }

        public static Vector3 operator +(Vector3 _a, Vector3 _b) => new Vector3(_a.x + _b.x, _a.y + _b.y, _a.z + _b.z);
        public static Vector3 operator *(Vector3 _a, float _d) => new Vector3(_a.x * _d, _a.y * _d, _a.z * _d);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float _r, float _g, float _b, float _a)
        {
            r = _r;
            g = _g;
            b = _b;
            a = _a;
        }
    }

    public enum KeyCode
    {
        T
    }

    #endregion
    #region Host

    public static class PlayerLoop
    {
        //One frame: Start where due, Update, then each coroutine once
        public static void Step(float _deltaTime)
        {
            // Only Start, Update and coroutines run; OnEnable, FixedUpdate and LateUpdate are
            // never sent, as Unity would send them.
            Time.deltaTime = _deltaTime;
            Input.down.UnionWith(Input.pressed);
            Input.pressed.Clear();
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>().Where(b => !b.started))
            {
                behaviour.started = true;
                behaviour.Send("Start");
            }
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour)
                    behaviour.Send("Update");
            }
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                behaviour.MoveCoroutines();
            Input.down.Clear();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        //Held down for the next frame
        public static void Press(KeyCode _key)
        {
            pressed.Add(_key);
        }

        public static bool GetKeyDown(KeyCode _key)
        {
            return down.Contains(_key);
        }
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static int Range(int _min, int _max)
        {
            return random.Next(_min, _max);
        }
    }

    public static class Debug
    {
        public static void Log(object _message, Object _context = null)
        {
            Console.WriteLine(_message);
        }

        public static void LogWarning(object _message, Object _context = null)
        {
            Console.WriteLine("Warning: " + _message);
        }

        public static void LogError(object _message, Object _context = null)
        {
            Console.WriteLine("Error: " + _message);
        }
    }

    public static class Application
    {
        public static void Quit()
        {
            // Only the message is sent and the scene and process go on; Unity closes the player
            // after it.
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                behaviour.Send("OnApplicationQuit");
        }
    }

    #endregion
}
