using UnityEngine;

namespace CoreEngine.BundleManager
{
	/// <summary>
	/// A component of the scene that is reachable through <see cref="Instance"/> while it lives.
	/// </summary>
	public abstract class PersistentSceneSingleton<T> : MonoBehaviour where T : PersistentSceneSingleton<T>
	{
		public static T Instance { get; private set; }

		public void Awake()
		{
			Instance = (T)this;
		}

		public virtual void OnDestroy()
		{
			if (Instance == this)
				Instance = null;
		}
	}
}
