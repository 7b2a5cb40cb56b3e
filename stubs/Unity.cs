// Stand-in for the Unity engine: a plain object tree, nothing is drawn; coroutines run to their end at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// This stub tests only for null, so a destroyed object still counts as true, whereas Unity
        /// also gives false once an object is destroyed.
        /// </summary>
        public static implicit operator bool(Object exists)
        {
            return exists != null;
        }

        // Only a GameObject is destroyed here: it leaves its parent's tree.
        public static void Destroy(Object obj)
        {
            ((GameObject)obj).transform.SetParent(null);
        }
    }

    public class Sprite : Object { }

    public class Coroutine { }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public Transform transform;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this, name = name };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>() where T : Component
        {
            // This stub searches children whatever their active state, while Unity by default
            // skips components on inactive objects.
            return GetComponent<T>() ?? transform.children.Select(child => child.gameObject.GetComponentInChildren<T>()).FirstOrDefault(found => found);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        public List<Transform> children = new List<Transform>();
        public Transform parent;
        public Vector3 position;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public struct Rect
    {
        public float height { get; set; }
    }

    public class RectTransform : Transform
    {
        public Rect rect { get; set; }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator nested)
                    StartCoroutine(nested);
            return new Coroutine();
        }

        /// <summary>
        /// This stub has an empty body, while Unity stops the given coroutine.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Quaternion
    {
        public static Quaternion identity;
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        /// <summary>
        /// Here the maximum can never be drawn, unlike Unity's float Range, which includes it.
        /// </summary>
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        Action listeners = () => { };
        public void AddListener(Action call) => listeners += call;
        public void Invoke() => listeners();
    }

    public class UnityEvent<T0>
    {
        Action<T0> listeners = arg0 => { };
        public void AddListener(Action<T0> call) => listeners += call;
        public void Invoke(T0 arg0) => listeners(arg0);
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem
    {
        public static EventSystem current = new EventSystem();
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Text : Component
    {
        public string text;
    }

    public class Image : Component
    {
        public Sprite sprite;
    }

    public class Button : Component
    {
        public bool interactable = true;
        public UnityEvent onClick = new UnityEvent();

        // The pointer's click: only an interactable button answers it.
        public void Click()
        {
            if (interactable)
                onClick.Invoke();
        }
    }

    public class Slider : Component
    {
        float current;
        public float minValue, maxValue;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float value
        {
            get => current;
            set
            {
                value = Math.Max(minValue, Math.Min(maxValue, value));
                if (value == current)
                    return;
                current = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class InputField : Component
    {
        string current = "";
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public bool isFocused => EventSystem.current.currentSelectedGameObject == gameObject;

        public string text
        {
            get => current;
            set
            {
                if (value == current)
                    return;
                current = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
