using UnityEngine;

namespace CoreEngine.BundleManager
{
	public partial class DownlodAssetLoader
	{
		private static bool TryLoadAsset<T>(string bundleName, string assetName, out T asset) where T : Object
		{
			// If the asset needs to be loaded from a bundle...
			var bundle = DownloadManager.GetAssetBundleByName(bundleName);
			if (null == bundle)
			{
				Debug.LogWarning(string.Format("Asset bundle '{0}' not loaded yet.  Try to load it first using 'FetchAssetBundleByAssetName'.", bundleName));
				asset = null;
				return false; // Failed to load.
			}

			// Ensure asset is actually where we expect to find it, then load it.
			if (bundle.Contains(assetName))
			{
				asset = bundle.Load(assetName, typeof(T)) as T;
				return asset != null;
			}

			Debug.LogWarning(string.Format("Asset bundle '{0}' does not contain asset named '{1}'.", bundleName, assetName));
			asset = null;
			return false;
		}

		private static bool TryInstantiateAsset<T>(string bundleName, string assetName, out T asset) where T : Object
		{
			if (!TryLoadAsset(bundleName, assetName, out asset))
				return false;
			asset = Object.Instantiate(asset);
			return true;
		}
	}
}
