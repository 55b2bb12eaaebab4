/*
 * A persistent singleton in front of the registered bundle download strategies and one optional
 * file download strategy. Strategies are kept sorted by descending Priority. Bundle lookups ask
 * them in that order and take the first usable answer, or fall back to NullDownload.Instance. It
 * forwards each strategy's downloaded and unloaded events to its own static events, and gives
 * every strategy the shared compound monitor.
 */
#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace CoreEngine.BundleManager
{
	public class DownloadManager : PersistentRAIISingleton<DownloadManager>
	{
		#region Events

		private Action<string, IAssetBundle> mAssetBundleDownloadedEvent = delegate { };
		private Action<string, IAssetBundle> mAssetBundleUnloadEvent = delegate { };

		public static event Action<string, IAssetBundle> AssetBundleDownloadedEvent
		{
			// Adding a handler goes through Instance, while removing one is skipped when no
			// instance exists.
			add { Instance.mAssetBundleDownloadedEvent += value; }
			remove
			{
				if (HasInstance)
					Instance.mAssetBundleDownloadedEvent -= value;
			}
		}

		public static event Action<string, IAssetBundle> AssetBundleUnloadEvent
		{
			add { Instance.mAssetBundleUnloadEvent += value; }
			remove
			{
				if (HasInstance)
					Instance.mAssetBundleUnloadEvent -= value;
			}
		}

		#endregion

		#region Manager Loading

		private readonly List<IDownloadStrategy> mDownloadStrategies = new List<IDownloadStrategy>();
		private CompoundBundleMonitor mBundleMonitor = new CompoundBundleMonitor();

		public static bool Initialized
		{
			get
			{
				if (!HasInstance)
					return false;
				// True only when an instance exists and every registered strategy reports
				// Initialized. With no strategies registered it is true.
				foreach (var strategy in Instance.mDownloadStrategies)
				{
					if (!strategy.Initialized)
						return false;
				}
				return true;
			}
		}

		public static IDictionary<string, IDownload> KnownBundles
		{
			get
			{
				var result = new Dictionary<string, IDownload>();
				foreach (var strategy in Instance.mDownloadStrategies)
				{
					foreach (var kvp in strategy.KnownBundles)
					{
						// When two strategies know the same name, the higher-priority one's
						// download is kept, since strategies are visited in priority order.
						if (!result.ContainsKey(kvp.Key))
							result[kvp.Key] = kvp.Value;
					}
				}
				return result;
			}
		}

		public static ICollection<BundleMonitor> BundleMonitors
		{
			get { return Instance.mBundleMonitor.Monitors; }
		}

		public static void RegisterDownloadStrategy(IDownloadStrategy strategy)
		{
			Instance.mDownloadStrategies.Add(strategy);
			// Re-sorted on each registration so the highest Priority comes first. For example, 1,
			// 5, 3 become 5, 3, 1. Equal priorities have no guaranteed order, because List.Sort is
			// not stable.
			Instance.mDownloadStrategies.Sort((a, b) => b.Priority.CompareTo(a.Priority));
			strategy.AssetBundleDownloadedEvent += Instance.OnAssetBundleDownloaded;
			strategy.AssetBundleUnloadEvent += Instance.OnAssetBundleUnload;
			strategy.Monitor = Instance.mBundleMonitor;
		}

		public static void UnregisterDownloadStrategy(IDownloadStrategy strategy)
		{
			if (!HasInstance)
				return;
			strategy.AssetBundleDownloadedEvent -= Instance.OnAssetBundleDownloaded;
			strategy.AssetBundleUnloadEvent -= Instance.OnAssetBundleUnload;
			strategy.Monitor = null;
			Instance.mDownloadStrategies.Remove(strategy);
		}

		public static void RegisterFileDownloadStrategy(IFileDownloadStrategy strategy)
		{
			if (!HasInstance)
				return;
			// Only one file strategy is held, so registering another replaces it.
			Instance.mFileDownloadManager = strategy;
		}

		public static void UnregisterFileDownloadStrategy(IFileDownloadStrategy strategy)
		{
			// Unregistering a strategy that is not the current one is ignored.
			if (!HasInstance || Instance.mFileDownloadManager != strategy)
				return;
			Instance.mFileDownloadManager = null;
		}

		#endregion

		#region Files

		private IFileDownloadStrategy mFileDownloadManager;

		public static void DownloadFile(string fileName, string destinationSubFolder = "", Action<FileDownload> callbackOnBegin = null, Action<string> callbackOnFinished = null)
		{
			if (!HasInstance || Instance.mFileDownloadManager == null)
				return;

			if (callbackOnFinished != null)
				Instance.mFileDownloadManager.RegisterOnDownloadCompleted(fileName, callbackOnFinished);

			if (callbackOnBegin != null)
				Instance.mFileDownloadManager.RegisterOnDownloadBegin(fileName, callbackOnBegin);
			Instance.mFileDownloadManager.LoadAsync(fileName, destinationSubFolder);
		}

		public static string GetFileUrl(string fileName)
		{
			return HasInstance ? Instance.mFileDownloadManager.GetFileUrl(fileName) : null;
		}

		#endregion

		#region Asset Bundles

		public static DownloadState GetDownloadState(string bundleName)
		{
			return GetDownloadByName(bundleName).CurrentState;
		}

		public static IDownload FetchAssetBundle(string bundleName, Action<IDownload> onDownloadFinished = null, int downloadPriority = 0, bool stopLowerPriority = false)
		{
			foreach (var strategy in Instance.mDownloadStrategies)
			{
				// The first strategy that returns a non-null download handles the request, and
				// later strategies are not asked.
				var result = strategy.FetchAssetBundle(bundleName, onDownloadFinished, downloadPriority, stopLowerPriority);
				if (result != null) return result;
			}
			return NullDownload.Instance;
		}

		public static IDownload GetDownloadByName(string bundleName)
		{
			foreach (var strategy in Instance.mDownloadStrategies)
			{
				IDownload result = strategy.GetDownloadByName(bundleName);
				// A strategy whose download is still Uncached is skipped. A name that is Uncached
				// in every strategy therefore yields NullDownload.Instance.
				if (result.CurrentState != DownloadState.Uncached)
				{
					return result;
				}
			}
			return NullDownload.Instance;
		}

		public static IAssetBundle GetAssetBundleByName(string bundleName)
		{
			// GetAssetBundleByName and UnloadAssetBundle both resolve through GetDownloadByName,
			// so they follow its rule of skipping Uncached downloads.
			return GetDownloadByName(bundleName).Bundle;
		}

		public static void UnloadAssetBundle(string bundleName)
		{
			GetDownloadByName(bundleName).Unload();
		}

		private void OnAssetBundleDownloaded(string bundleName, IAssetBundle bundle)
		{
			mAssetBundleDownloadedEvent(bundleName, bundle);
		}

		private void OnAssetBundleUnload(string bundleName, IAssetBundle bundle)
		{
			mAssetBundleUnloadEvent(bundleName, bundle);
		}

		#endregion
	}
}
