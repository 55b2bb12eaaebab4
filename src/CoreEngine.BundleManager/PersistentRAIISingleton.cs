namespace CoreEngine.BundleManager
{
	/// <summary>
	/// A singleton made on first use and kept for the life of the application.
	/// </summary>
	public abstract class PersistentRAIISingleton<T> where T : PersistentRAIISingleton<T>, new()
	{
		private static T mInstance;

		public static T Instance
		{
			get
			{
				if (mInstance == null)
					mInstance = new T();
				return mInstance;
			}
		}

		public static bool HasInstance
		{
			get { return mInstance != null; }
		}
	}
}
