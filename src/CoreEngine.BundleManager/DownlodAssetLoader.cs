/*
 * Registers this component as an asset loader handler while it is enabled, and answers asset
 * requests from bundles the download manager knows about. Each public entry point hands a
 * bundle-level worker to TryAction, which scans the known bundles, skips unfinished ones and
 * passes the first bundle containing the asset name to that worker.
 */
using UnityEngine;

namespace CoreEngine.BundleManager
{
	/// <summary>
	/// Asset loader that loads assets from downloaded bundles.
	/// </summary>
	public partial class DownlodAssetLoader : MonoBehaviour, IAssetLoaderHandler
	{
		[ToolTip(new string[] { "Higher values are handled first" })]
		[SerializeField]
		private int mPriority = 0;

		public int Priority
		{
			get
			{
				return mPriority;
			}
		}

		/// <summary>
		/// Registration is paired with unregistration in OnDisable, so the handler is consulted
		/// only while this component is active.
		/// </summary>
		public void OnEnable()
		{
			AssetLoader.RegisterAssetLoaderHandler(this);
		}

		public void OnDisable()
		{
			AssetLoader.UnregisterAssetLoaderHandler(this);
		}

		public bool TryLoadAsset<T>(string assetName, out T asset) where T : Object
		{
			return TryAction<T, T>(assetName, out asset, TryLoadAsset<T>);
		}

		public bool TryInstantiateAsset<T>(string assetName, out T asset) where T : Object
		{
			return TryAction<T, T>(assetName, out asset, TryInstantiateAsset<T>);
		}

		public bool TryLoadAssetAsync<T>(string assetName, out AsyncResourceRequest assetRequest) where T : Object
		{
			return TryAction<T, AsyncResourceRequest>(assetName, out assetRequest, TryLoadAssetAsync<T>);
		}

		private delegate bool TryActionFn<T>(string bundleName, string assetName, out T outVal);

		/// <summary>
		/// Only the first completed bundle containing the asset is used; if its worker fails, later
		/// bundles are not tried. With no match, outVal is default (null for reference types) and
		/// false is returned.
		/// </summary>
		private static bool TryAction<TIn, TOut>(string assetName, out TOut outVal, TryActionFn<TOut> fn) where TIn : Object
		{
			foreach (var kvp in DownloadManager.KnownBundles)
			{
				// Bundles still downloading are skipped before their Bundle is read.
				if (!kvp.Value.IsCompleted)
				{
					continue;
				}

				if (kvp.Value.Bundle.Contains(assetName))
				{
					return fn(kvp.Key, assetName, out outVal);
				}
			}

			outVal = default(TOut);
			return false;
		}
		
		/// <summary>
		/// Fetches the bundle again by name, so it can fail even after TryAction matched. On
		/// success the caller receives a pending request typed to T and must wait for it to finish.
		/// </summary>
		private static bool TryLoadAssetAsync<T>(string bundleName, string assetName, out AsyncResourceRequest assetRequest) where T : Object
		{
			// If the asset needs to be loaded from a bundle...
			var bundle = DownloadManager.GetAssetBundleByName(bundleName);
			if (null == bundle)
			{
				Debug.LogWarning(string.Format("Asset bundle '{0}' not loaded yet.  Try to load it first using 'FetchAssetBundleByAssetName'.", bundleName));
				assetRequest = null;
				return false; // Failed to load.
			}
			
			// Ensure asset is actually where we expect to find it, then load the bundle async.
			if (bundle.Contains(assetName))
			{
				assetRequest = bundle.LoadAsync(assetName, typeof(T));
				return true;
			}
			
			Debug.LogWarning(string.Format("Asset bundle '{0}' does not contain asset named '{1}'.", bundleName, assetName));
			assetRequest = null;
			return false;
		}
	}
}
