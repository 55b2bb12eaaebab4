// Stand-in for the Unity engine: the frame loop that the host runs, one call a frame, and the coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class FrameLoop
    {
        private static readonly List<MonoBehaviour> mNewComponents = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> mComponents = new List<MonoBehaviour>();
        private static readonly List<Coroutine> mCoroutines = new List<Coroutine>();

        /// <summary>
        /// Runs one frame: Start on the new components, Update on each, then one step of each coroutine
        /// that was running before this frame.
        /// </summary>
        public static void RunFrame()
        {
            var coroutines = mCoroutines.ToArray();
            var newComponents = mNewComponents.ToArray();
            mNewComponents.Clear();
            foreach (var component in newComponents)
            {
                var routine = Send(component, "Start") as IEnumerator;
                if (routine != null)
                {
                    component.StartCoroutine(routine);
                }
            }
            foreach (var component in mComponents.ToArray())
            {
                Send(component, "Update");
            }
            foreach (var coroutine in coroutines)
            {
                coroutine.Step();
            }
            mCoroutines.RemoveAll(coroutine => coroutine.mDone);
        }

        internal static void Add(MonoBehaviour component)
        {
            mComponents.Add(component);
            mNewComponents.Add(component);
        }

        internal static bool Remove(MonoBehaviour component)
        {
            mNewComponents.Remove(component);
            foreach (var coroutine in mCoroutines)
            {
                if (coroutine.mOwner == component)
                {
                    coroutine.mDone = true;
                }
            }
            return mComponents.Remove(component);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            coroutine.Step();
            if (!coroutine.mDone)
            {
                mCoroutines.Add(coroutine);
            }
            return coroutine;
        }

        /// <summary>Calls a message method such as Start or OnEnable, as Unity does; what it throws is logged.</summary>
        internal static object Send(object target, string message)
        {
            var method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
                return null;
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour mOwner;
        private readonly IEnumerator mRoutine;
        private object mYielded;
        internal bool mDone;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            mOwner = owner;
            mRoutine = routine;
        }

        internal void Step()
        {
            var waitedCoroutine = mYielded as Coroutine;
            var waitedInstruction = mYielded as CustomYieldInstruction;
            // Only a yielded Coroutine or CustomYieldInstruction holds a routine back. Anything
            // else, WaitForEndOfFrame included, resumes at the next frame's step, whereas Unity
            // resumes after WaitForEndOfFrame at the end of the same frame.
            if (mDone || (waitedCoroutine != null && !waitedCoroutine.mDone) || (waitedInstruction != null && waitedInstruction.keepWaiting))
            {
                return;
            }
            try
            {
                mDone = !mRoutine.MoveNext();
                mYielded = mDone ? null : mRoutine.Current;
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
                mDone = true;
            }
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForEndOfFrame
    {
    }
}
