// Stand-in for the Unity engine: Object, ScriptableObject, MonoBehaviour and GameObject.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// This is a shallow copy: the clone shares reference fields, such as a TextAsset's bytes
        /// array or a GameObject's component list, whereas Unity makes an independent copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.MemberwiseClone();
        }

        /// <summary>
        /// This acts at once, while Unity destroys at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (var component in gameObject.mComponents.ToArray())
                {
                    Destroy(component);
                }
                gameObject.mComponents.Clear();
            }

            var behaviour = obj as MonoBehaviour;
            if (behaviour != null && FrameLoop.Remove(behaviour))
            {
                FrameLoop.Send(behaviour, "OnDisable");
                FrameLoop.Send(behaviour, "OnDestroy");
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            FrameLoop.Send(instance, "OnEnable");
            return instance;
        }
    }

    public class MonoBehaviour : Object
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return FrameLoop.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine.mDone = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<MonoBehaviour> mComponents = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            mComponents.Add(component);
            FrameLoop.Add(component);
            FrameLoop.Send(component, "Awake");
            FrameLoop.Send(component, "OnEnable");
            return component;
        }
    }
}
