/*
 * Lets a Unity coroutine produce a typed result. StartCoroutine<T> runs the given enumerator
 * inside InternalRoutine, which steps it by hand. It stores the first yielded value of type T and
 * stops there, or stores any exception thrown while stepping. Value then rethrows that exception
 * or returns the result.
 */
#region Using Directives

using System;
using System.Collections;
using UnityEngine;

#endregion

namespace CoreEngine.CoroutineExtension
{
	public static class MonoBehaviorExt
	{
		public static Coroutine<T> StartCoroutine<T>(this MonoBehaviour obj, IEnumerator coroutine)
		{
			return StartCoroutine<T>(obj, coroutine, null, null);
		}

		public static Coroutine<T> StartCoroutine<T>(this MonoBehaviour obj, IEnumerator coroutine, Action success, Action<string> error)
		{
			var wrapper = new Coroutine<T>();
			wrapper.mCoroutine = obj.StartCoroutine(wrapper.InternalRoutine(coroutine, success, error));
			return wrapper;
		}
	}

	public class Coroutine<T>
	{
		public UnityEngine.Coroutine mCoroutine;
		private T mReturnVal;
		private Exception mException;

		public T Value
		{
			get
			{
				if (mException != null)
					throw mException;
				return mReturnVal;
			}
		}

		public IEnumerator InternalRoutine(IEnumerator coroutine, Action success, Action<string> error)
		{
			while (true)
			{
				try
				{
					if (!coroutine.MoveNext())
						break;
				}
				catch (Exception e)
				{
					mException = e;
					if (error != null)
						error(e.ToString());
					break;
				}

				var yielded = coroutine.Current;
				// Any other yield, such as null or a wait instruction, is passed on to Unity so
				// the inner routine keeps its timing. Until a T appears, Value returns default(T).
				if (yielded is T)
				{
					mReturnVal = (T)yielded;
					if (success != null)
						success();
					yield break;
				}

				yield return coroutine.Current;
			}
		}
	}
}
