using System;
using System.Collections;
using System.Collections.Generic;

namespace CoreEngine.BundleManager
{
	/// <summary>
	/// Represents a download strategy for the BundleManager to use when it tries to download from the
	/// content delivery network or storage
	/// </summary>
	public interface IDownloadStrategy
	{
		/// <summary>
		/// Occurs when an asset bundle has been downloaded
		/// </summary>
		event Action<string, IAssetBundle> AssetBundleDownloadedEvent;

		/// <summary>
		/// Occurs when an asset bundle has been unloaded
		/// </summary>
		event Action<string, IAssetBundle> AssetBundleUnloadEvent;

		/// <summary>
		/// Defines the download strategy's priority amongst the other strategies. The higher the number
		/// the higher the priority
		/// </summary>
		int Priority { get; }

		/// <summary>
		/// Defines whether the download strategy is initialized
		/// </summary>
		bool Initialized { get; }

		/// <summary>
		/// Returns all known bundles that are currently dowloading with this download strategy
		/// </summary>
		IDictionary<string, IDownload> KnownBundles { get; }

		/// <summary>
		/// Sets the monitor for downloading that is being used. This is assigned by the bundle manager and assumes
		/// the strategy has an instance of monitor as a member	
		/// </summary>
		BundleMonitor Monitor { set; }

		/// <summary>
		/// Returns the download with the passed in name
		/// </summary>
		IDownload GetDownloadByName(string bundleName);

		/// <summary>
		/// Fetches the asset bundle using the bundle name. Passes down a method that is called when the download
		/// is finished.
		/// </summary>
		IDownload FetchAssetBundle(string bundleName, Action<IDownload> onDownloadFinished, 
			int downloadPriority, bool stopLowerPriority);
    }
}
